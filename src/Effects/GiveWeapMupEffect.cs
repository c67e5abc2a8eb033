/*
 * Gives the weapon keyed mup under the code giveweap_mup.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapMupEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_mup";
    protected override string WeaponKey => "mup";
}
