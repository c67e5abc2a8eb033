/*
 * Gives the healing item keyed spray under the code giveheal_spray.
 */
namespace RE2DotNet_CC.Effects;

public class GiveHealSprayEffect : GiveHealingEffect
{
    public override string Code => "giveheal_spray";
    protected override string HealingKey => "spray";
}
