using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// The wide and narrow camera effects: the camera's field of view times Factor for the request's
/// duration. They share one effect, so either is refused while the other runs.
/// </summary>
public abstract class CameraFOVEffect : EffectBase
{
    protected abstract float Factor { get; }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartFOV(Factor, (int)request.Duration))
            return Task.FromResult((int)CCResponseStatus.Retry);

        gameState.SetFOVRequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
