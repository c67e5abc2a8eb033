/*
 * Asks GameState to downgrade healing items and answers Success only when the returned count is
 * above zero, otherwise Retry.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class DowngradeHealingItemsEffect : EffectBase
{
    public override string Code => "downgradeheal";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.DowngradeHealingItems() > 0
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
