/*
 * Gives the weapon keyed le5 under the code giveweap_le5.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapLe5Effect : GiveWeaponEffect
{
    public override string Code => "giveweap_le5";
    protected override string WeaponKey => "le5";
}
