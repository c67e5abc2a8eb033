using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// One class serves every accessory effect; each instance pairs an effect code with an accessory id.
/// </summary>
public class AccessoryEffect : EffectBase
{
    private readonly string _code;
    private readonly string _accessoryId;

    public AccessoryEffect(string code, string accessoryId)
    {
        _code = code;
        _accessoryId = accessoryId;
    }

    public override string Code => _code;

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        return Task.FromResult(gameState.TryWearAccessory(_accessoryId)
            ? (int)CCResponseStatus.Success
            : (int)CCResponseStatus.Retry);
    }
}
