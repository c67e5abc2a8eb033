/*
 * Enemy speed effect at half speed under the code enemyslow.
 */
namespace RE2DotNet_CC.Effects;

public class EnemySlowSpeedEffect : EnemySpeedEffect
{
    public override string Code => "enemyslow";
    protected override float Factor => 0.5f;
}
