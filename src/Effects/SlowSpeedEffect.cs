/*
 * Answers the slow code by giving PlayerSpeedEffect a Speed of 0.5.
 */
namespace RE2DotNet_CC.Effects;

public class SlowSpeedEffect : PlayerSpeedEffect
{
    public override string Code => "slow";
    protected override float Speed => 0.5f;
}
