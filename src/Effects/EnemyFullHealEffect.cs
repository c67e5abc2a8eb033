using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Heals every active enemy to its default HP. Answers Retry when no active enemy was changed.
/// </summary>
public class EnemyFullHealEffect : EffectBase
{
    public override string Code => "enemyfullheal";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.FullHealAllEnemies()
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
