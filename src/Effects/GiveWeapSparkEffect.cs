/*
 * Gives the weapon keyed spark under the code giveweap_spark.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapSparkEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_spark";
    protected override string WeaponKey => "spark";
}
