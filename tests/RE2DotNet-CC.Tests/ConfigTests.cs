using System.Text.Json;

namespace RE2DotNet_CC.Tests;

/// <summary>The config window and its settings file (issue 10).</summary>
public class ConfigTests
{
    private static PluginConfig Saved(Harness h) =>
        JsonSerializer.Deserialize<PluginConfig>(File.ReadAllText(h.ConfigPath))!;

    private static int? LastVisibilityStatus(Harness h) =>
        h.Messages.Where(m => m.GetProperty("type").GetInt32() == 1).Select(m => (int?)m.GetProperty("status").GetInt32()).LastOrDefault();

    [Fact]
    public void AllWeaponsTickedInTheWindowIsSavedAndShowsEveryEffect()
    {
        using var h = new Harness();
        // Navigation starts on Enable Logging: down to the slider, down to All Weapons, space ticks it.
        h.Host.Command("key down");
        h.Host.Command("key down");
        h.Host.Command("key space");
        Assert.Contains("[x] All Weapons", h.Host.Command("ui"));
        Assert.True(Saved(h).AllWeapons);
        // Leon's own menu ends by hiding other characters' weapons; with All Weapons it ends showing all.
        h.Until(() => LastVisibilityStatus(h) == 128, "the menu is resent showing every effect");
    }

    [Theory]
    [InlineData(null, false, 20, "[ ] All Weapons", "[ ] Allow Noir")]
    [InlineData("""{"EnableLogging":true,"MaxSpawnedEnemies":7,"AllWeapons":true,"AllowNoirCostume":true}""", true, 7, "[x] All Weapons", "[x] Allow Noir")]
    [InlineData("""{"MaxSpawnedEnemies":40}""", false, 25, "[ ] All Weapons", "[ ] Allow Noir")]
    [InlineData("not json", false, 20, "[ ] All Weapons", "[ ] Allow Noir")]
    public void SettingsLoadFromTheFileOrDefaultsAndTheLimitIsApplied(string? json, bool logging, int limit, string allWeapons, string noir)
    {
        using var h = new Harness(json);
        var ui = h.Host.Command("ui")!;
        Assert.Equal(logging, RE2CrowdControlPlugin.IsLoggingEnabled);
        Assert.Contains($"Tracked Enemies: 0/{limit}", ui);
        Assert.Contains(allWeapons, ui);
        Assert.Contains(noir, ui);
        Assert.True(File.Exists(h.ConfigPath));
    }
}
