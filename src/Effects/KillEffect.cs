using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class KillEffect : EffectBase
{
    public override string Code => "kill";

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        // CanExecute has already asked CanKill, so the forced kill runs here.
        return Task.FromResult(gameState.ForceKillPlayer()
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
