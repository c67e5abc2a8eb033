/*
 * Gives the healing item keyed herbgrb under the code giveheal_herbgrb.
 */
namespace RE2DotNet_CC.Effects;

public class GiveHealHerbgrbEffect : GiveHealingEffect
{
    public override string Code => "giveheal_herbgrb";
    protected override string HealingKey => "herbgrb";
}
