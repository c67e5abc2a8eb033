/*
 * Gives the weapon keyed jmb under the code giveweap_jmb.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapJmbEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_jmb";
    protected override string WeaponKey => "jmb";
}
