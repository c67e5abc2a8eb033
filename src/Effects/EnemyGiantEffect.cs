using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Doubles every active enemy's size for the request's duration; OnUpdateMotion reports its pause, resume and end.
/// </summary>
public class EnemyGiantEffect : EffectBase
{
    public override string Code => "enemygiant";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartEnemySize(2f, request.Duration))
            return Task.FromResult((int)CCResponseStatus.Retry);

        gameState.SetEnemySizeRequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
