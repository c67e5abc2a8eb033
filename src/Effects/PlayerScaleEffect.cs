using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// The giant and tiny player effects: the player's scale for the request's duration, with the
/// camera lowered while tiny. They share one effect, so either is refused while the other runs.
/// </summary>
public abstract class PlayerScaleEffect : EffectBase
{
    protected abstract float Scale { get; }
    protected abstract bool IsGiant { get; }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartScale(Scale, (int)request.Duration, IsGiant))
            return Task.FromResult((int)CCResponseStatus.Retry);

        gameState.SetScaleRequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
