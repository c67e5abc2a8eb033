/*
 * Gives the weapon keyed lightning under the code giveweap_lightning.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapLightningEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_lightning";
    protected override string WeaponKey => "lightning";
}
