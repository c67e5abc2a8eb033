/*
 * Subclasses supply Code and OnExecute and may override CanExecute; ExecuteAsync is the one entry
 * callers use.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Runs OnExecute only when CanExecute passes; a refused request answers Retry.
/// </summary>
public abstract class EffectBase : IEffect
{
    public abstract string Code { get; }

    /// <summary>
    /// By default GameState.CanExecuteEffect decides by code; some overrides extend this through
    /// base, others replace it entirely.
    /// </summary>
    protected virtual bool CanExecute(GameState gameState, CCRequest request)
    {
        return gameState.CanExecuteEffect(Code);
    }

    protected abstract Task<int> OnExecute(GameState gameState, CCRequest request);

    public Task<int> ExecuteAsync(GameState gameState, CCRequest request)
    {
        if (!CanExecute(gameState, request))
        {
            Logger.LogInfo($"{Code}: Cannot execute now");
            return Task.FromResult((int)CCResponseStatus.Retry);
        }

        return OnExecute(gameState, request);
    }
}
