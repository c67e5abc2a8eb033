/*
 * Gives the weapon keyed m19 under the code giveweap_m19.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapM19Effect : GiveWeaponEffect
{
    public override string Code => "giveweap_m19";
    protected override string WeaponKey => "m19";
}
