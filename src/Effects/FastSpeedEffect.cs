/*
 * Player speed effect at 1.5 times speed under the code fast.
 */
namespace RE2DotNet_CC.Effects;

public class FastSpeedEffect : PlayerSpeedEffect
{
    public override string Code => "fast";
    protected override float Speed => 1.5f;
}
