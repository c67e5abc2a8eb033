using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Sets or clears one flag of the player's condition. Refused when the flag already has that
/// value, e.g. a cure for a player who is not poisoned.
/// </summary>
public abstract class PlayerStatusEffect : EffectBase
{
    private readonly string _status;
    private readonly bool _value;

    protected PlayerStatusEffect(string status, bool value)
    {
        _status = status;
        _value = value;
    }

    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return base.CanExecute(gameState, request) &&
               gameState.GetPlayerStatus(_status) != _value;
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.SetPlayerStatus(_status, _value)
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
