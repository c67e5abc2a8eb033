using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// Takes a random amount of one ammo type held; refused for Sherry and when none is held.
/// </summary>
public class TakeAmmoEffect : EffectBase
{
    public override string Code => "takeammo";

    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return base.CanExecute(gameState, request) &&
               RE2CrowdControlPlugin.AllowWeaponManipulation(gameState);
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.TryTakeRandomAmmo(out _, out _)
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
