/*
 * Refills the equipped weapon's ammo through GameState, answering Retry when that fails;
 * EquippedWeaponEffect's check runs first.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class FillAmmoEffect : EquippedWeaponEffect
{
    public override string Code => "fillweap";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.TryFillEquippedWeaponAmmo()
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
