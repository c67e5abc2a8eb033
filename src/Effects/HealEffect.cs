/*
 * Partial heal that adds health through SetHealth and answers Retry whenever SetHealth reports
 * failure.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class HealEffect : EffectBase
{
    public override string Code => "heal";

    /// <summary>
    /// Adds game readiness and a living player to the base check; if any one fails, ExecuteAsync
    /// answers Retry.
    /// </summary>
    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return base.CanExecute(gameState, request) &&
               gameState.IsGameReady &&
               gameState.IsPlayerAlive;
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        // Heals a quarter of max health; SetHealth caps at max. E.g. 1000 of 1200 becomes 1200.
        return Task.FromResult(gameState.SetHealth(gameState.CurrentHealth + gameState.MaxHealth / 4)
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
