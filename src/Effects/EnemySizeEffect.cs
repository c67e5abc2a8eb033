using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// The enemy size effects: every active enemy's size times Factor for the request's duration;
/// OnUpdateMotion reports its pause, resume and end. Either is refused while the other runs.
/// </summary>
public abstract class EnemySizeEffect : EffectBase
{
    protected abstract float Factor { get; }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartEnemySize(Factor, request.Duration))
            return Task.FromResult((int)CCResponseStatus.Retry);

        gameState.SetEnemySizeRequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
