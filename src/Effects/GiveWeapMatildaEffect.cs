/*
 * Gives the weapon keyed matilda under the code giveweap_matilda.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapMatildaEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_matilda";
    protected override string WeaponKey => "matilda";
}
