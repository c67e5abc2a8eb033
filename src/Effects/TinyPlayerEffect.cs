/*
 * Gives PlayerScaleEffect a Scale of 0.5, with IsGiant false, for the tiny code.
 */
namespace RE2DotNet_CC.Effects;

public class TinyPlayerEffect : PlayerScaleEffect
{
    public override string Code => "tiny";
    protected override float Scale => 0.5f;
    protected override bool IsGiant => false;
}
