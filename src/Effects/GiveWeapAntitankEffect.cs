/*
 * Gives the weapon keyed antitank under the code giveweap_antitank.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapAntitankEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_antitank";
    protected override string WeaponKey => "antitank";
}
