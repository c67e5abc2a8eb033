/*
 * Gives the healing item keyed herbg under the code giveheal_herbg.
 */
namespace RE2DotNet_CC.Effects;

public class GiveHealHerbgEffect : GiveHealingEffect
{
    public override string Code => "giveheal_herbg";
    protected override string HealingKey => "herbg";
}
