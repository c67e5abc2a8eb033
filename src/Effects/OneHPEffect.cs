using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class OneHPEffect : EffectBase
{
    public override string Code => "onehp";

    /// <summary>
    /// The hurt rule applies, so a player already at an eighth of max health or below is refused.
    /// </summary>
    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return gameState.CanHurt() &&
               gameState.IsGameReady &&
               gameState.IsPlayerAlive;
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.SetHealth(1)
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
