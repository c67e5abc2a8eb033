/*
 * Gives the healing item keyed herbgr under the code giveheal_herbgr.
 */
namespace RE2DotNet_CC.Effects;

public class GiveHealHerbgrEffect : GiveHealingEffect
{
    public override string Code => "giveheal_herbgr";
    protected override string HealingKey => "herbgr";
}
