using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Base of the giveheal_ effects: puts the healing item in a free slot; refused when there is none.
/// </summary>
public abstract class GiveHealingEffect : EffectBase
{
    /// <summary>The item's key in ItemData.HealingItems.</summary>
    protected abstract string HealingKey { get; }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.AddHealingItem(ItemData.HealingItems[HealingKey])
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
