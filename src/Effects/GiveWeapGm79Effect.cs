/*
 * Gives the weapon keyed gm79 under the code giveweap_gm79.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapGm79Effect : GiveWeaponEffect
{
    public override string Code => "giveweap_gm79";
    protected override string WeaponKey => "gm79";
}
