/*
 * Empties the equipped weapon's ammo through GameState, answering Retry when that fails;
 * EquippedWeaponEffect's check runs first.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class EmptyAmmoEffect : EquippedWeaponEffect
{
    public override string Code => "emptyweap";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.TryEmptyEquippedWeaponAmmo()
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
