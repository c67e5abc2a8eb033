using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Drops every active enemy to 1 HP. Answers Retry when no active enemy was changed.
/// </summary>
public class EnemyOneHPEffect : EffectBase
{
    public override string Code => "enemyonehp";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.SetAllEnemiesToOneHP()
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
