using System.Threading.Tasks;

namespace RE2DotNet_CC.Effects;

/// <summary>
/// One class serves every spawn code; the enemy kind is the code without "spawn_" (spawn_em6300
/// spawns em6300). Each spawned enemy is tracked under the viewer's name and its spawn position.
/// </summary>
public class SpawnEnemyEffect : EffectBase
{
    private readonly string _code;

    public SpawnEnemyEffect(string code)
    {
        _code = code;
    }

    public override string Code => _code;

    protected override bool CanExecute(GameState gameState, CCRequest request)
    {
        return RE2CrowdControlPlugin.AllowEnemySpawns(gameState) && base.CanExecute(gameState, request);
    }

    protected override Task<int> OnExecute(GameState gameState, CCRequest request)
    {
        // At the limit the farthest tracked enemy is despawned first to make room.
        if (!EnemySpawnManager.CanSpawnMore() && !EnemySpawnManager.TryMakeRoomForSpawn())
            return Task.FromResult((int)CCResponseStatus.Retry);

        var enemyName = _code.Substring("spawn_".Length);
        var gameObject = gameState.SpawnEnemy(enemyName, out var x, out var y, out var z);
        if (gameObject == null)
            return Task.FromResult((int)CCResponseStatus.Retry);

        EnemySpawnManager.TrackEnemy(enemyName, gameObject, request.Viewer ?? "", spawnX: x, spawnY: y, spawnZ: z);
        return Task.FromResult((int)CCResponseStatus.Success);
    }
}
