/*
 * Contract pairing an effect code with async execution returning a status integer.
 */
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public interface IEffect
{
    string Code { get; }
    Task<int> ExecuteAsync(GameState gameState, CCRequest request);
}
