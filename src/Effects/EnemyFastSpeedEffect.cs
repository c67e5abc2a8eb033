using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Doubles every active enemy's motion speed for the request's duration; OnUpdateMotion reports its pause, resume and end.
/// </summary>
public class EnemyFastSpeedEffect : EffectBase
{
    public override string Code => "enemyfast";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartEnemySpeed(2f, request.Duration))
            return Task.FromResult((int)CCResponseStatus.Retry);

        gameState.SetEnemySpeedRequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
