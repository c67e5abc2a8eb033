/*
 * Removes the equipped weapon through the game state, answering Success when
 * TryRemoveEquippedWeapon reports it done and Retry when not.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class TakeWeaponEffect : EquippedWeaponEffect
{
    public override string Code => "takeweap";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.TryRemoveEquippedWeapon()
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
