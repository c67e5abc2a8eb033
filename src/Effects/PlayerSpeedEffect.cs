using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// The fast, slow and hyper effects: the player's animation speed for the request's duration.
/// They share one effect, so any of them is refused while another runs.
/// </summary>
public abstract class PlayerSpeedEffect : EffectBase
{
    protected abstract float Speed { get; }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartSpeed(Speed, (int)request.Duration, Speed > 1f))
            return Task.FromResult((int)CCResponseStatus.Retry);

        gameState.SetSpeedRequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
