/*
 * Binds the burn code to PlayerStatusEffect with IsBurning and true.
 */
namespace RE2DotNet_CC.Effects;

public class BurnEffect : PlayerStatusEffect
{
    public BurnEffect() : base("IsBurning", true) { }

    public override string Code => "burn";
}
