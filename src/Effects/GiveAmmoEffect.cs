using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// One class serves every giveammo_ code; the key after the prefix names the ammo. One package is
/// added to a stack with room or to a free slot. Refused for another character's ammo unless All
/// Weapons is on, and when the inventory has no room.
/// </summary>
public class GiveAmmoEffect : EffectBase
{
    private readonly string _code;
    private readonly string _ammoKey;

    public GiveAmmoEffect(string code)
    {
        _code = code;
        _ammoKey = code.Substring("giveammo_".Length);
    }

    public override string Code => _code;

    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return base.CanExecute(gameState, request) &&
               gameState.IsAmmoAvailableForCharacter(_ammoKey);
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        var added = gameState.AddAmmoItem(ItemData.AmmoItems[_ammoKey], ItemData.AmmoAmounts[_ammoKey]);
        return Task.FromResult(added ? (int)CCResponseStatus.Success : (int)CCResponseStatus.Retry);
    }
}
