/*
 * Player scale effect at double scale, flagged giant, under the code giant.
 */
namespace RE2DotNet_CC.Effects;

public class GiantPlayerEffect : PlayerScaleEffect
{
    public override string Code => "giant";
    protected override float Scale => 2.0f;
    protected override bool IsGiant => true;
}
