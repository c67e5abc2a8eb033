/*
 * Gives the weapon keyed emf under the code giveweap_emf.
 */
namespace RE2DotNet_CC.Effects;

public class GiveWeapEmfEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_emf";
    protected override string WeaponKey => "emf";
}
