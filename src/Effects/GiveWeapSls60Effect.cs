/*
 * Gives the weapon keyed sls60 under the code giveweap_sls60.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapSls60Effect : GiveWeaponEffect
{
    public override string Code => "giveweap_sls60";
    protected override string WeaponKey => "sls60";
}
