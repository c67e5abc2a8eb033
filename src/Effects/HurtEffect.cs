using System;
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class HurtEffect : EffectBase
{
    public override string Code => "hurt";

    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return base.CanExecute(gameState, request) &&
               gameState.IsGameReady &&
               gameState.IsPlayerAlive;
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        // Takes a quarter of max health but leaves at least 1, so a hurt never kills. E.g. with
        // max 1200, 800 becomes 500 and 200 becomes 1.
        var target = Math.Max(1, gameState.CurrentHealth - gameState.MaxHealth / 4);
        return Task.FromResult(gameState.SetHealth(target)
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
