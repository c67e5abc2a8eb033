/*
 * Gives the weapon keyed mq11 under the code giveweap_mq11.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapMq11Effect : GiveWeaponEffect
{
    public override string Code => "giveweap_mq11";
    protected override string WeaponKey => "mq11";
}
