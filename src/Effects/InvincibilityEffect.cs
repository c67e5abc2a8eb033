/*
 * Starts invulnerability through GameState and records the request's ids once it has started.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Invulnerability for the request's duration; refused while one runs.
/// </summary>
public class InvincibilityEffect : EffectBase
{
    public override string Code => "invul";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        if (!gameState.StartInvincibility((int)request.Duration))
            return Task.FromResult((int)CCResponseStatus.Retry);

        // The ids are stored only after StartInvincibility succeeds, so a refused request leaves
        // the running effect's ids in place.
        gameState.SetInvincibilityRequestId(request.Id, request.RequestID);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
