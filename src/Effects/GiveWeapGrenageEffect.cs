namespace RE2DotNet_CC.Effects;

public class GiveWeapGrenageEffect : GiveWeaponEffect
{
    public override string Code => "giveweap_grenage";
    /// <summary>The grenade; its code keeps the spelling "grenage".</summary>
    protected override string WeaponKey => "grenade";
}
