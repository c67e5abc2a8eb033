/*
 * Removes one random healing item from the player, answering Success when the game state reports
 * one taken and Retry otherwise.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class TakeHealingEffect : EffectBase
{
    public override string Code => "takeheal";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.TryTakeRandomHealingItem(out _)
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
