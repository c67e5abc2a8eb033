using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// One-hit KO for the request's duration; refused while one runs.
/// </summary>
public class OHKOEffect : EffectBase
{
    public override string Code => "ohko";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartOHKO((int)request.Duration))
            return Task.FromResult((int)CCResponseStatus.Retry);

        // The request owns the effect, so Paused, Resumed and Stopped go out under its ids.
        gameState.SetOHKORequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
