using StandIn;

namespace RE2DotNet_CC.Tests;

/// <summary>Player health and status effects (issue 4).</summary>
public class HealthTests
{
    /// <summary>Host commands (hp N, menu) and Crowd Control requests, separated by ';'.</summary>
    private static void Setup(Harness h, string steps)
    {
        // The split trims each step and drops empty pieces, so an empty script runs no steps.
        foreach (var step in steps.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // ohko and invul get a 30 second duration so they are still active when the tested
            // request arrives.
            if (step.StartsWith("hp ") || step == "menu") h.Host.Command(step);
            else Assert.Equal(0, h.Request(step, step is "ohko" or "invul" ? 30000 : null));
        }
        h.Frames(2);
    }

    /// <summary>
    /// The rows imply a maximum of 1200. Heal adds 300 but stops at the cap, so 1100 becomes 1200,
    /// and hurt takes 300 but stops at 1, so 200 becomes 1.
    /// </summary>
    [Theory]
    [InlineData(600, "heal", 900)]
    [InlineData(1100, "heal", 1200)]
    [InlineData(1000, "hurt", 700)]
    [InlineData(200, "hurt", 1)]
    [InlineData(900, "onehp", 1)]
    [InlineData(600, "fullheal", 1200)]
    public void HealthJobSetsHitPoints(int hp, string code, int expected)
    {
        using var h = new Harness();
        Setup(h, $"hp {hp}");
        Assert.Equal(0, h.Request(code));
        Assert.Equal(expected, World.Int(World.HitPoint.GetField("CurrentHitPoint")));
        // The log entry must record both the old and the new value.
        Assert.Contains($"[world] HitPointController.CurrentHitPoint: {hp} -> {expected}", h.Changes);
    }

    [Fact]
    public void KillLeavesPlayerDead()
    {
        using var h = new Harness();
        Setup(h, "hp 700");
        Assert.Equal(0, h.Request("kill"));
        Assert.Equal(0, World.Int(World.HitPoint.GetField("CurrentHitPoint")));
        Assert.Contains("[world] HitPointController.IsDead: False -> True", h.Changes);
    }

    [Theory]
    [InlineData("", "poison", true, false)]
    [InlineData("poison", "curepoison", false, false)]
    [InlineData("", "burn", false, true)]
    [InlineData("burn", "cureburn", false, false)]
    [InlineData("poison; burn", "healstatus", false, false)]
    public void StatusJobSetsConditionFlags(string setup, string code, bool poisoned, bool burning)
    {
        using var h = new Harness();
        Setup(h, setup);
        Assert.Equal(0, h.Request(code));
        Assert.Equal(poisoned, World.Bool(World.Condition.GetField("IsPoison")));
        Assert.Equal(burning, World.Bool(World.Condition.GetField("IsBurning")));
    }

    /// <summary>
    /// Each row puts the player in a state where the job is refused: for example heal with nothing
    /// to restore, heal while ohko or invul runs, kill or poison with the menu open, or a second
    /// poison.
    /// </summary>
    [Theory]
    [InlineData("", "heal")]
    [InlineData("hp 600; ohko", "heal")]
    [InlineData("hp 600; invul", "heal")]
    [InlineData("hp 600; menu", "heal")]
    [InlineData("hp 150", "hurt")]
    [InlineData("invul", "hurt")]
    [InlineData("invul", "kill")]
    [InlineData("menu", "kill")]
    [InlineData("hp 700; kill", "kill")]
    [InlineData("hp 100", "onehp")]
    [InlineData("", "fullheal")]
    [InlineData("poison", "poison")]
    [InlineData("", "curepoison")]
    [InlineData("", "cureburn")]
    [InlineData("", "healstatus")]
    [InlineData("menu", "poison")]
    public void RefusedJobAnswersRetryAndChangesNothing(string setup, string code)
    {
        using var h = new Harness();
        Setup(h, setup);
        var before = h.Changes.Count;
        Assert.Equal(3, h.Request(code));
        // Two extra frames let any late change reach the log before the counts are compared.
        h.Frames(2);
        Assert.Equal(before, h.Changes.Count);
    }
}
