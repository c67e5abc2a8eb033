/*
 * Enemy size effect at double size under the code enemygiant.
 */
namespace RE2DotNet_CC.Effects;

public class EnemyGiantEffect : EnemySizeEffect
{
    public override string Code => "enemygiant";
    protected override float Factor => 2f;
}
