using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Gives each active enemy a quarter of its default HP back, up to its default. Answers Retry when no active enemy was changed.
/// </summary>
public class EnemyHealEffect : EffectBase
{
    public override string Code => "enemyheal";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.HealAllEnemies()
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
