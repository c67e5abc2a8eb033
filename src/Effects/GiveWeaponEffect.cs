using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Base of the giveweap_ effects: adds the weapon, loaded, through AddWeapon. Refused for another
/// character's weapon unless All Weapons is on, and when AddWeapon refuses (already held, no room).
/// </summary>
public abstract class GiveWeaponEffect : EffectBase
{
    /// <summary>The weapon's key in ItemData.</summary>
    protected abstract string WeaponKey { get; }

    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return base.CanExecute(gameState, request) &&
               gameState.IsWeaponAvailableForCharacter(WeaponKey);
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        var added = gameState.AddWeapon(WeaponKey, ItemData.WeaponIds[WeaponKey],
            ItemData.BigWeapons.Contains(WeaponKey), ItemData.WeaponAmmo[WeaponKey]);
        return Task.FromResult(added ? (int)CCResponseStatus.Success : (int)CCResponseStatus.Retry);
    }
}
