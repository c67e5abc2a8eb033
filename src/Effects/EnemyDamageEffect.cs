using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Takes a quarter of each active enemy's default HP (never below 1). Answers Retry when no active enemy was changed.
/// </summary>
public class EnemyDamageEffect : EffectBase
{
    public override string Code => "enemydamage";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.DamageAllEnemies()
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
