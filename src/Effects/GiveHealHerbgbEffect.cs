/*
 * Gives the healing item keyed herbgb under the code giveheal_herbgb.
 */
namespace RE2DotNet_CC.Effects;

public class GiveHealHerbgbEffect : GiveHealingEffect
{
    public override string Code => "giveheal_herbgb";
    protected override string HealingKey => "herbgb";
}
