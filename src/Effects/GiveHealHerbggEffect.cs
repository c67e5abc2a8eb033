/*
 * Gives the healing item keyed herbgg under the code giveheal_herbgg.
 */
namespace RE2DotNet_CC.Effects;

public class GiveHealHerbggEffect : GiveHealingEffect
{
    public override string Code => "giveheal_herbgg";
    protected override string HealingKey => "herbgg";
}
