using StandIn;

namespace RE2DotNet_CC.Tests;

/// <summary>Timed player effects: one-hit KO, invulnerability, field of view, size and speed (issue 5).</summary>
public class TimedTests
{
    /// <summary>The world values the code's effect changes.</summary>
    private static string Value(string code) => code switch
    {
        "ohko" => $"{World.HitPoint.GetField("CurrentHitPoint")}",
        "invul" => $"{World.HitPoint.GetField("Invincible")} {World.HitPoint.GetField("NoDamage")}",
        "wide" or "narrow" => $"{World.Camera.GetField("FOV")}",
        "giant" or "tiny" => $"{World.PlayerTransform.GetField("LocalScale")} {World.CameraTransform.GetField("Position")}",
        _ => $"{World.Motion.GetField("SecondaryPlaySpeed")}",
    };

    [Theory]
    [InlineData("ohko", "1")]
    [InlineData("invul", "True True")]
    [InlineData("wide", "102")]
    [InlineData("narrow", "34")]
    [InlineData("giant", "(2, 2, 2) (0, 1.6, -2)")]
    [InlineData("tiny", "(0.5, 0.5, 0.5) (0, 0.85, -2)")]
    [InlineData("fast", "1.5")]
    [InlineData("slow", "0.5")]
    [InlineData("hyper", "3")]
    public void TimedJobChangesWorld(string code, string applied)
    {
        using var h = new Harness();
        Assert.Equal(0, h.Request(code, 30000));
        h.Frames(2);
        Assert.Equal(applied, Value(code));
    }

    [Theory]
    [InlineData("ohko")]
    [InlineData("invul")]
    [InlineData("wide")]
    [InlineData("narrow")]
    [InlineData("giant")]
    [InlineData("tiny")]
    [InlineData("fast")]
    [InlineData("slow")]
    [InlineData("hyper")]
    public void TimerHoldsInMenuThenExpiresAndRestores(string code)
    {
        using var h = new Harness();
        var original = Value(code);
        // Long enough that a stall of the machine before the first frame can't use the effect up;
        // the menu then stays open longer than the whole duration.
        var started = h.Response(code, 3000);
        var id = started.GetProperty("id").GetInt32();
        h.Frames(2);
        h.HoldInMenu(id, 3200);
        Assert.NotEqual(original, Value(code));
        h.Host.Command("menu");
        h.UntilStatus(id, 8);

        var statuses = h.ResponsesFor(id).Select(m => m.GetProperty("status").GetInt32());
        Assert.Equal(new[] { 0, 6, 7, 8 }, statuses);
        var stopped = h.ResponsesFor(id).Last();
        Assert.Equal(started.GetProperty("requestID").GetString(), stopped.GetProperty("requestID").GetString());
        Assert.Equal(original, Value(code));
        // The player stands still, so the camera only changes height; its restore keeps its place.
        Assert.All(h.Changes.Where(c => c.StartsWith("[world] Camera.Transform.Position")), c => Assert.EndsWith(", -2)", c));
    }

    [Theory]
    [InlineData("ohko", "ohko")]
    [InlineData("invul", "invul")]
    [InlineData("wide", "narrow")]
    [InlineData("giant", "tiny")]
    [InlineData("slow", "hyper")]
    public void SecondRequestWhileOneRunsIsRefused(string first, string second)
    {
        using var h = new Harness();
        Assert.Equal(0, h.Request(first, 30000));
        h.Frames(2);
        var applied = Value(first);
        Assert.Equal(3, h.Request(second, 30000));
        h.Frames(2);
        Assert.Equal(applied, Value(first));
    }
}
