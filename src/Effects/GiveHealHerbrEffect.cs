/*
 * Gives the healing item keyed herbr under the code giveheal_herbr.
 */
namespace RE2DotNet_CC.Effects;

public class GiveHealHerbrEffect : GiveHealingEffect
{
    public override string Code => "giveheal_herbr";
    protected override string HealingKey => "herbr";
}
