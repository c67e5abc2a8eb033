using System;
using System.Threading;
using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

public class SpawnCostumeEffect : EffectBase
{
    /// <summary>
    /// Static, so one cooldown is shared by all instances.
    /// </summary>
    private static long _lastCostumeTickMs;
    private const int CostumeCooldownMs = 2000;

    public override string Code => "spawn_costume";
    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return RE2CrowdControlPlugin.AllowCostumeSwap(gameState) &&
               gameState.IsGameReady &&
               gameState.IsPlayerAlive;
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastCostumeTickMs);

        // E.g. last swap at 10000 ms and now 11500: gap 1500 < 2000, so Retry.
        if (now - last < CostumeCooldownMs)
        {
            Logger.LogInfo($"{Code}: Costume cooldown active ({CostumeCooldownMs}ms)");
            return Task.FromResult((int)CCResponseStatus.Retry);
        }

        // Stamped before the swap, so a failed swap also starts the cooldown. Only one of two
        // requests that both passed the check above can stamp it; the other retries.
        if (Interlocked.CompareExchange(ref _lastCostumeTickMs, now, last) != last)
        {
            return Task.FromResult((int)CCResponseStatus.Retry);
        }

        if (gameState.TryRandomizeCostume())
        {
            return Task.FromResult((int)CCResponseStatus.Success);
        }

        return Task.FromResult((int)CCResponseStatus.Retry);
    }
}
