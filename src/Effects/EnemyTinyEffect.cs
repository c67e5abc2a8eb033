/*
 * Enemy size effect at half size under the code enemytiny.
 */
namespace RE2DotNet_CC.Effects;

public class EnemyTinyEffect : EnemySizeEffect
{
    public override string Code => "enemytiny";
    protected override float Factor => 0.5f;
}
