using System.Reflection;
using REFrameworkNET;
using StandIn;

namespace RE2DotNet_CC.Tests;

/// <summary>Enemy effects (issue 6) and enemy spawning (issue 8).</summary>
public class EnemiesTests
{
    /// <summary>
    /// Follows one object reference field of a world object.
    /// </summary>
    private static ManagedObject Part(ManagedObject obj, string field) => (ManagedObject)obj.GetField(field)!;

    /// <summary>The world values an enemy code changes, for both starting enemies.</summary>
    private static string Value(string code) => string.Join(" ", World.Enemies.Take(2).Select(c => code switch
    {
        "enemygiant" or "enemytiny" => $"{Part(Part(c, "GameObject"), "Transform").GetField("LocalScale")}",
        "enemyfast" or "enemyslow" => $"{Part(c, "<Motion>k__BackingField").GetField("SecondaryPlaySpeed")}",
        _ => $"{Part(c, "<HitPoint>k__BackingField").GetField("CurrentHitPoint")}",
    }));

    /// <summary>A fresh roster, and the next cleanup pass runs on the next frame.</summary>
    private static void ResetSpawns()
    {
        // Empties the roster left over from earlier tests before counting spawns.
        EnemySpawnManager.ClearAll();
        ResetCleanupClock();
    }

    /// <summary>
    /// Finds the field by name through reflection. If EnemySpawnManager no longer has a static
    /// _lastCleanupTime, GetField returns null and SetValue throws.
    /// </summary>
    private static void ResetCleanupClock() =>
        typeof(EnemySpawnManager).GetField("_lastCleanupTime", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, DateTime.MinValue);

    /// <summary>
    /// The scale and speed pairs fit a factor applied to each enemy's own start value. For example,
    /// a start of 1.2 becomes 2.4 under giant and 0.6 under tiny, and a start of 1.1 becomes 2.2
    /// under fast and 0.55 under slow.
    /// </summary>
    [Theory]
    [InlineData("enemydamage", "750 100")]
    [InlineData("enemyheal", "1000 700")]
    [InlineData("enemyonehp", "1 1")]
    [InlineData("enemyfullheal", "1000 1200")]
    [InlineData("enemygiant", "(2, 2, 2) (2.4, 2.4, 2.4)")]
    [InlineData("enemytiny", "(0.5, 0.5, 0.5) (0.6, 0.6, 0.6)")]
    [InlineData("enemyfast", "2 2.2")]
    [InlineData("enemyslow", "0.5 0.55")]
    public void EnemyJobChangesEveryActiveEnemy(string code, string applied)
    {
        using var h = new Harness();
        // Every code gets a 30000 ms duration, so the timed ones are still in force when Value is
        // read.
        Assert.Equal(0, h.Request(code, 30000));
        Assert.Equal(applied, Value(code));
    }

    [Theory]
    [InlineData("enemydamage")]
    [InlineData("enemyheal")]
    [InlineData("enemyonehp")]
    [InlineData("enemyfullheal")]
    [InlineData("enemygiant")]
    [InlineData("enemytiny")]
    [InlineData("enemyfast")]
    [InlineData("enemyslow")]
    public void EnemyJobWithNoActiveEnemyIsRefused(string code)
    {
        using var h = new Harness();
        // A zero size leaves the active list empty for the plug-in, while World.Enemies still
        // holds both enemies for Value to read.
        World.ActiveEnemyList.SetField("mSize", 0);
        var before = Value(code);
        Assert.Equal(3, h.Request(code, 30000));
        Assert.Equal(before, Value(code));
    }

    [Theory]
    [InlineData("enemygiant")]
    [InlineData("enemytiny")]
    [InlineData("enemyfast")]
    [InlineData("enemyslow")]
    public void TimedEnemyJobPausesResumesAndRestoresOriginals(string code)
    {
        using var h = new Harness();
        var original = Value(code);
        // As in TimedTests: a stall can't use the effect up, and the menu outlasts its duration.
        var id = h.Response(code, 3000).GetProperty("id").GetInt32();
        h.HoldInMenu(id, 3200);
        Assert.NotEqual(original, Value(code));
        // The second menu command ends the hold, letting the paused effect resume and then run
        // out.
        h.Host.Command("menu");
        h.UntilStatus(id, 8);

        // The answers must be exactly 0 started, 6 paused, 7 resumed and 8 stopped, in that order;
        // Value then shows the start values put back.
        Assert.Equal(new[] { 0, 6, 7, 8 }, h.ResponsesFor(id).Select(m => m.GetProperty("status").GetInt32()));
        Assert.Equal(original, Value(code));
    }

    [Fact]
    public void SpawnJobPutsEnemyNearPlayerAndTracksItForViewer()
    {
        using var h = new Harness();
        ResetSpawns();
        Assert.Equal(0, h.Request("spawn_em6300", viewer: "alice"));

        // The new enemy is taken to be the last entry of World.Enemies.
        var spawned = World.Enemies.Last();
        var position = (Vec3)Part(Part(spawned, "GameObject"), "Transform").GetField("Position")!;
        Assert.Equal("em6300_3", $"{Part(spawned, "GameObject")}");
        // The distance is measured from the origin in the x-z plane only, so height is ignored.
        Assert.InRange(Math.Sqrt(position.x * position.x + position.z * position.z), 2, 5);
        var tracked = Assert.Single(EnemySpawnManager.GetTrackedEnemies());
        Assert.Equal(("em6300", "alice", spawned), (tracked.Name, tracked.PlayerName, tracked.EnemyController));
        // The roster stores the spawn position as the enemy's last known position.
        Assert.Equal((position.x, position.y, position.z, true), (tracked.LastX, tracked.LastY, tracked.LastZ, tracked.HasLastPosition));
    }

    /// <summary>
    /// Each row pairs a setup with the expected status; the tracked count is 1 only when the spawn
    /// succeeded.
    /// </summary>
    [Theory]
    [InlineData("player sherry", null, 3)]
    [InlineData("player sherry", "{\"AlwaysAllowSpawns\": true}", 0)]
    [InlineData("menu", null, 3)]
    public void SpawnIsRefusedForSherryUnlessAllowedAndWhenNotReady(string command, string? config, int status)
    {
        using var h = new Harness(config);
        ResetSpawns();
        h.Host.Command(command);
        Assert.Equal(status, h.Request("spawn_em0000"));
        Assert.Equal(status == 0 ? 1 : 0, EnemySpawnManager.GetSpawnedEnemyCount());
    }

    [Fact]
    public void SpawnAtLimitDespawnsFarthestTrackedEnemy()
    {
        // With a limit of 2, the third spawn must first despawn one tracked enemy to stay at two.
        using var h = new Harness("{\"MaxSpawnedEnemies\": 2}");
        ResetSpawns();
        Assert.Equal(0, h.Request("spawn_em0000"));
        Assert.Equal(0, h.Request("spawn_em3000"));
        // Picks the tracked enemy whose last position has the largest squared distance from the
        // origin, the one expected to be despawned.
        var farthest = EnemySpawnManager.GetTrackedEnemies().MaxBy(e => e.LastX * e.LastX + e.LastY * e.LastY + e.LastZ * e.LastZ)!;

        Assert.Equal(0, h.Request("spawn_em7000"));
        Assert.True(World.IsDestroyed((ManagedObject)farthest.GameObject!));
        Assert.Equal(2, EnemySpawnManager.GetSpawnedEnemyCount());
        Assert.DoesNotContain(farthest, EnemySpawnManager.GetTrackedEnemies());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DeadOrGoneTrackedEnemyLeavesRoster(bool killed)
    {
        using var h = new Harness();
        ResetSpawns();
        Assert.Equal(0, h.Request("spawn_em0000"));
        Assert.Equal(0, h.Request("spawn_em3000"));
        var gone = EnemySpawnManager.GetTrackedEnemies().First(e => e.Name == "em0000");
        // Backdating SpawnTime by 10 seconds makes both enemies old spawns by the time the cleanup
        // passes run.
        foreach (var enemy in EnemySpawnManager.GetTrackedEnemies()) enemy.SpawnTime = DateTime.Now.AddSeconds(-10);
        if (killed) World.KillEnemy("3");
        else World.Destroy((ManagedObject)gone.GameObject!);

        // The first pass only sets DeadMarkedTime. Backdating that mark by 4 seconds and running a
        // second pass then removes the enemy.
        ResetCleanupClock();
        h.Frames(1);
        Assert.NotNull(gone.DeadMarkedTime);
        gone.DeadMarkedTime = DateTime.Now.AddSeconds(-4);
        ResetCleanupClock();
        h.Frames(1);

        Assert.Equal("em3000", Assert.Single(EnemySpawnManager.GetTrackedEnemies()).Name);
        // In both cases the removed enemy's GameObject ends up destroyed.
        Assert.True(World.IsDestroyed((ManagedObject)gone.GameObject!));
    }

    [Fact]
    public void LoadDestroysAndForgetsTrackedEnemiesOncePerLoad()
    {
        using var h = new Harness();
        ResetSpawns();
        Assert.Equal(0, h.Request("spawn_em0000"));
        Assert.Equal(0, h.Request("spawn_em5000"));
        var loaded = EnemySpawnManager.GetTrackedEnemies().ToList();
        // Both tracked enemies must be destroyed and forgotten within two frames of the load.
        h.Host.Command("load");
        h.Frames(2);

        Assert.All(loaded, e => Assert.True(World.IsDestroyed((ManagedObject)e.GameObject!)));
        Assert.Equal(0, EnemySpawnManager.GetSpawnedEnemyCount());
        // A spawn after the load must stay tracked through three more frames, so the load's
        // cleanup does not run again.
        Assert.Equal(0, h.Request("spawn_em6000"));
        h.Frames(3);
        Assert.Equal(1, EnemySpawnManager.GetSpawnedEnemyCount());
    }
}
