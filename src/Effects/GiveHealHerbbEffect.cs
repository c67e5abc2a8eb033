/*
 * Gives the healing item keyed herbb under the code giveheal_herbb.
 */
namespace RE2DotNet_CC.Effects;

public class GiveHealHerbbEffect : GiveHealingEffect
{
    public override string Code => "giveheal_herbb";
    protected override string HealingKey => "herbb";
}
