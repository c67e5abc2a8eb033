/*
 * Upgrades the player's healing items, answering Success when UpgradeHealingItems returns above
 * zero and Retry for zero or less.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class UpgradeHealingItemsEffect : EffectBase
{
    public override string Code => "upgradeheal";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.UpgradeHealingItems() > 0
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
