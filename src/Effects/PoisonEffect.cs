/*
 * Sets the player's IsPoison flag to true, and is refused when the player is already poisoned.
 */
namespace RE2DotNet_CC.Effects;

public class PoisonEffect : PlayerStatusEffect
{
    public PoisonEffect() : base("IsPoison", true) { }

    public override string Code => "poison";
}
