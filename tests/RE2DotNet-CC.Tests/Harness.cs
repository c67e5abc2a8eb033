using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using CrowdControl;
using Host;
using RE2DotNet_CC;
using StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RE2DotNet_CC.Tests;

/// <summary>
/// The stand-in world, the Crowd Control stand-in and the plug-in started through its entry point
/// by the stand-in host, as a user starts them; each test gets a fresh world and config file.
/// </summary>
public sealed class Harness : IDisposable
{
    public CrowdControlServer Cc { get; } = new();
    public PluginHost Host { get; } = new(typeof(RE2CrowdControlPlugin).Assembly);
    public ConcurrentQueue<string> Changes { get; } = new();
    public string ConfigPath { get; }

    public Harness(string? configJson = null)
    {
        ConfigPath = Path.Combine(Path.GetTempPath(), $"re2cc-{Guid.NewGuid():N}.json");
        if (configJson != null) File.WriteAllText(ConfigPath, configJson);
        PluginConfig.ConfigPath = ConfigPath;
        World.Build();
        EnemySpawnManager.ClearAll();
        World.Changed += Changes.Enqueue;
        Cc.Start();
        Host.Start();
        Until(() => Cc.HasClient, "the plug-in connects");
        Frames(3);
    }

    public void Frames(int count)
    {
        for (var i = 0; i < count; i++) Host.Frame();
    }

    /// <summary>Runs frames until the condition holds; fails after 10 seconds.</summary>
    public void Until(Func<bool> condition, string what)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"timed out waiting until {what}");
            Host.Frame();
            Thread.Sleep(5);
        }
    }

    /// <summary>Messages that reached the Crowd Control stand-in, parsed.</summary>
    public List<JsonElement> Messages => Cc.Received.Select(m => JsonDocument.Parse(m).RootElement).ToList();

    /// <summary>The effect responses for a request id, in arrival order.</summary>
    public List<JsonElement> ResponsesFor(int id) =>
        Messages.Where(m => m.GetProperty("type").GetInt32() == 0 && m.GetProperty("id").GetInt32() == id).ToList();

    /// <summary>Sends a start request and returns the status of its first response.</summary>
    public int Request(string code, long? durationMs = null, string viewer = "viewer") =>
        Response(code, durationMs, viewer).GetProperty("status").GetInt32();

    public JsonElement Response(string code, long? durationMs = null, string viewer = "viewer")
    {
        var id = Cc.SendStart(code, durationMs, viewer);
        Assert.NotEqual(0, id);
        // No frames run meanwhile: a frame's refresh of GameState would race the effect's checks.
        Assert.True(SpinWait.SpinUntil(() => ResponsesFor(id).Count > 0, TimeSpan.FromSeconds(10)), $"'{code}' is answered");
        return ResponsesFor(id)[0];
    }

    /// <summary>Waits for a status message (Paused, Resumed, Stopped) for a request id.</summary>
    public void UntilStatus(int id, int status) =>
        Until(() => ResponsesFor(id).Any(m => m.GetProperty("status").GetInt32() == status), $"status {status} for request {id}");

    /// <summary>Opens the menu, waits for the request's Paused and keeps the menu open for heldMs.</summary>
    public void HoldInMenu(int id, int heldMs)
    {
        Host.Command("menu");
        UntilStatus(id, 6);
        var menuUntil = DateTime.Now.AddMilliseconds(heldMs);
        Until(() => DateTime.Now > menuUntil, "the menu has been open long enough");
    }

    public void Dispose()
    {
        Host.Stop();
        SpinWait.SpinUntil(() => !Cc.HasClient, TimeSpan.FromSeconds(10));
        World.Changed -= Changes.Enqueue;
        Cc.Dispose();
        File.Delete(ConfigPath);
    }
}
