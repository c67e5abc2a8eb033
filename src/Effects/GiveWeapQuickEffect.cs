/*
 * Gives the weapon keyed quick under the code giveweap_quick.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapQuickEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_quick";
    protected override string WeaponKey => "quick";
}
