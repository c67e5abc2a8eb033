using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// The enemy speed effects: every active enemy's motion speed times Factor for the request's duration;
/// OnUpdateMotion reports its pause, resume and end. Either is refused while the other runs.
/// </summary>
public abstract class EnemySpeedEffect : EffectBase
{
    protected abstract float Factor { get; }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartEnemySpeed(Factor, request.Duration))
            return Task.FromResult((int)CCResponseStatus.Retry);

        gameState.SetEnemySpeedRequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
