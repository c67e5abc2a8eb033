/*
 * Enemy speed effect at double speed under the code enemyfast.
 */
namespace RE2DotNet_CC.Effects;

public class EnemyFastSpeedEffect : EnemySpeedEffect
{
    public override string Code => "enemyfast";
    protected override float Factor => 2f;
}
