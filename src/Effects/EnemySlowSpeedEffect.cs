using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Halves every active enemy's motion speed for the request's duration; OnUpdateMotion reports its pause, resume and end.
/// </summary>
public class EnemySlowSpeedEffect : EffectBase
{
    public override string Code => "enemyslow";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartEnemySpeed(0.5f, request.Duration))
            return Task.FromResult((int)CCResponseStatus.Retry);

        gameState.SetEnemySpeedRequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
