/*
 * Applies one post-effect filter, chosen by the key given at construction, while the game is ready
 * and the player is alive.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class PostEffectFilterEffect : EffectBase
{
    private readonly string _code;
    private readonly string _filterKey;

    public PostEffectFilterEffect(string code, string filterKey)
    {
        _code = code;
        _filterKey = filterKey;
    }

    public override string Code => _code;

    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return gameState.IsGameReady && gameState.IsPlayerAlive;
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        // A filter that does not apply reports Retry, never a failure status.
        return Task.FromResult(gameState.TryApplyPostEffectFilter(_filterKey)
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
