/*
 * Gives the weapon keyed flash under the code giveweap_flash.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapFlashEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_flash";
    protected override string WeaponKey => "flash";
}
