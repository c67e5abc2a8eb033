/*
 * Binds curepoison to PlayerStatusEffect with IsPoison and false.
 */
namespace RE2DotNet_CC.Effects;

public class CurePoisonEffect : PlayerStatusEffect
{
    public CurePoisonEffect() : base("IsPoison", false) { }

    public override string Code => "curepoison";
}
