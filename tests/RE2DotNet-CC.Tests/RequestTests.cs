using System.Text.Json;
using CrowdControl;

namespace RE2DotNet_CC.Tests;

/// <summary>Connection, answers and Crowd Control's menu visibility (issue 3).</summary>
public class RequestTests
{
    [Fact]
    public void ReconnectsToRestartedAppAndQuitClosesConnection()
    {
        using var h = new Harness();
        // Disposing the server closes the app side. The plug-in must find the new server by itself
        // while Until runs frames.
        h.Cc.Dispose();
        using var restarted = new CrowdControlServer();
        restarted.Start();
        h.Until(() => restarted.HasClient, "the plug-in reconnects");
        h.Host.Stop();
        // Stopping the host must close the socket, which the server sees as HasClient turning
        // false.
        Assert.True(SpinWait.SpinUntil(() => !restarted.HasClient, TimeSpan.FromSeconds(10)), "quit closes the connection");
    }

    /// <summary>
    /// An unknown code and a heal at full health both answer 3, and fullheal succeeds once health
    /// is lowered to 600.
    /// </summary>
    [Theory]
    [InlineData("nosuch", 3, "Unknown effect code: nosuch")]
    [InlineData("heal", 3, "Effect 'heal' could not be executed - please try again")]
    [InlineData("fullheal", 0, "Effect 'fullheal' executed successfully")]
    public void EachRequestGetsOneAnswerWithItsIds(string code, int status, string message)
    {
        using var h = new Harness();
        if (code == "fullheal") h.Host.Command("hp 600");
        var id = h.Response(code).GetProperty("id").GetInt32();
        // Five more frames give any second answer time to arrive before Single is asserted.
        h.Frames(5);
        var answer = Assert.Single(h.ResponsesFor(id));
        Assert.Equal(status, answer.GetProperty("status").GetInt32());
        Assert.Equal(message, answer.GetProperty("message").GetString());
        Assert.False(string.IsNullOrEmpty(answer.GetProperty("requestID").GetString()));
    }

    private static (List<string> Shown, List<string> Hidden) MenuAfter(Harness h, string command)
    {
        var before = h.Messages.Count;
        h.Host.Command(command);
        // Waits for two type 1 messages after the command; with fewer, Until fails after ten
        // seconds.
        h.Until(() => h.Messages.Skip(before).Count(m => m.GetProperty("type").GetInt32() == 1) >= 2, $"menu after '{command}'");
        var menu = h.Messages.Skip(before).Where(m => m.GetProperty("type").GetInt32() == 1).ToList();
        static List<string> Ids(JsonElement m) => m.GetProperty("ids").EnumerateArray().Select(e => e.GetString()!).ToList();
        Assert.Equal(128, menu[0].GetProperty("status").GetInt32());
        Assert.Equal(129, menu[1].GetProperty("status").GetInt32());
        return (Ids(menu[0]), Ids(menu[1]));
    }

    [Fact]
    public void MenuFitsEachCharacter()
    {
        using var h = new Harness();
        h.Frames(5);
        Thread.Sleep(300);

        var (shown, hidden) = MenuAfter(h, "player ada");
        Assert.Contains("heal", shown);
        Assert.Contains("giveweap_matilda", hidden);
        Assert.Contains("giveweap_quick", hidden);
        Assert.Contains("giveammo_handgun", hidden);
        Assert.Contains("spawn_costume", hidden);
        Assert.DoesNotContain("spawn_em0000", hidden);

        (shown, hidden) = MenuAfter(h, "player sherry");
        // The effects Sherry can see are those shown minus those hidden: the seven named ones plus
        // 15 accessory codes.
        var visible = shown.Except(hidden).OrderBy(c => c).ToList();
        Assert.Equal(new[] { "fast", "giant", "hyper", "narrow", "slow", "tiny", "wide" },
            visible.Where(c => !c.StartsWith("accessory_")));
        Assert.Equal(15, visible.Count(c => c.StartsWith("accessory_")));

        (_, hidden) = MenuAfter(h, "player claire");
        Assert.Contains("giveweap_matilda", hidden);
        Assert.DoesNotContain("giveweap_quick", hidden);
        Assert.DoesNotContain("spawn_costume", hidden);

        (_, hidden) = MenuAfter(h, "player leon");
        Assert.DoesNotContain("giveweap_matilda", hidden);
        Assert.Contains("giveweap_quick", hidden);
        Assert.Contains("giveammo_needle", hidden);
        Assert.DoesNotContain("spawn_costume", hidden);
    }

    [Fact]
    public void AllWeaponsShowsEverythingButCostumeForOthers()
    {
        using var h = new Harness("{\"AllWeapons\": true}");
        h.Frames(5);
        Thread.Sleep(300);
        var (shown, hidden) = MenuAfter(h, "player ada");
        Assert.Contains("giveweap_quick", shown);
        // With AllWeapons on, spawn_costume must be the only code hidden for Ada.
        Assert.Equal(new[] { "spawn_costume" }, hidden);
    }
}
