/*
 * Gives the weapon keyed atm4 under the code giveweap_atm4.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapAtm4Effect : GiveWeaponEffect
{
    public override string Code => "giveweap_atm4";
    protected override string WeaponKey => "atm4";
}
