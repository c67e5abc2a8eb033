using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class FullHealEffect : EffectBase
{
    public override string Code => "fullheal";

    /// <summary>
    /// The heal rule applies, so full health, One-Hit KO and invulnerability refuse it.
    /// </summary>
    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return gameState.CanHeal() &&
               gameState.IsGameReady &&
               gameState.IsPlayerAlive;
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.SetHealth(gameState.MaxHealth)
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
