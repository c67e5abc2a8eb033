/*
 * Gives the weapon keyed broom under the code giveweap_broom.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapBroomEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_broom";
    protected override string WeaponKey => "broom";
}
