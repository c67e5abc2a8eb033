/*
 * Gives the weapon keyed flame under the code giveweap_flame.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapFlameEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_flame";
    protected override string WeaponKey => "flame";
}
