/*
 * Gives the weapon keyed knife under the code giveweap_knife.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapKnifeEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_knife";
    protected override string WeaponKey => "knife";
}
