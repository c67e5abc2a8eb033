namespace RE2DotNet_CC.Effects;

/// <summary>
/// Base of the effects on the equipped weapon: refused for Sherry and when nothing is equipped.
/// </summary>
public abstract class EquippedWeaponEffect : EffectBase
{
    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return base.CanExecute(gameState, request) &&
               RE2CrowdControlPlugin.AllowWeaponManipulation(gameState) &&
               gameState.HasWeaponEquipped();
    }
}
