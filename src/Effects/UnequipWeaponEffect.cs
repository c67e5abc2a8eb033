/*
 * Asks the game state to unequip the player's weapon, answering Success when TryUnequipWeapon
 * reports it done and Retry when not.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class UnequipWeaponEffect : EquippedWeaponEffect
{
    public override string Code => "unequipweap";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.TryUnequipWeapon()
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
