/*
 * Binds cureburn to PlayerStatusEffect with IsBurning and false.
 */
namespace RE2DotNet_CC.Effects;

public class CureBurnEffect : PlayerStatusEffect
{
    public CureBurnEffect() : base("IsBurning", false) { }

    public override string Code => "cureburn";
}
