/*
 * Gives the weapon keyed w870 under the code giveweap_w870.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapW870Effect : GiveWeaponEffect
{
    public override string Code => "giveweap_w870";
    protected override string WeaponKey => "w870";
}
