/*
 * Cures both statuses in one request through GameState's player status getters and setters.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Clears both poison and burning. Refused when the player has neither.
/// </summary>
public class HealStatusEffect : EffectBase
{
    public override string Code => "healstatus";

    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return base.CanExecute(gameState, request) &&
               (gameState.GetPlayerStatus("IsPoison") || gameState.GetPlayerStatus("IsBurning"));
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        // Both calls always run, since each result is stored before the check; Success needs both
        // to return true, and either false gives Retry even if the other cure took effect.
        var curedPoison = gameState.SetPlayerStatus("IsPoison", false);
        var curedBurn = gameState.SetPlayerStatus("IsBurning", false);
        return Task.FromResult(curedPoison && curedBurn
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
