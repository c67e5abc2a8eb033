/*
 * A heal request sent through the plug-in's entry point must raise the player's health above 600.
 */
using StandIn;

namespace RE2DotNet_CC.Tests;

public class PluginTests
{
    [Fact]
    public void HealRequestThroughEntryPointRaisesHealth()
    {
        using var h = new Harness();
        h.Host.Command("hp 600");
        Assert.Equal(0, h.Request("heal"));
        Assert.True(World.Int(World.HitPoint.GetField("CurrentHitPoint")) > 600);
    }
}
