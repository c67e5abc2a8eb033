using REFrameworkNET;
using StandIn;

namespace RE2DotNet_CC.Tests;

/// <summary>Accessories, the costume swap and the noir filter (issue 9).</summary>
public class AppearanceTests
{
    /// <summary>
    /// Reads the scene list under World.Sync so the search sees a consistent list; returns null
    /// when no object has that name.
    /// </summary>
    private static ManagedObject? SceneObject(string name)
    {
        lock (World.Sync) return World.SceneObjects.FirstOrDefault(go => (string?)go.GetField("Name") == name);
    }

    private static object? Costume => World.PlayerManager.GetField("CurrentCostume");

    /// <summary>
    /// Follows the post-effect layer to its current param and returns that param's name.
    /// </summary>
    private static object? CurrentFilterName =>
        ((ManagedObject)World.PostEffectLayer.GetField("CurrentParam")!).GetField("Name");

    /// <summary>The costume cooldown is static, so a swap in an earlier test may still hold it.</summary>
    private static void PastCostumeCooldown() => Thread.Sleep(2100);

    [Theory]
    [InlineData("leon")]
    [InlineData("claire")]
    [InlineData("ada")]
    [InlineData("sherry")]
    public void AccessoryGoesOnTheHeadInPlaceOfTheWornOne(string character)
    {
        using var h = new Harness();
        h.Host.Command($"player {character}");
        Assert.Equal(0, h.Request("accessory_ac0010"));
        // Keeps the first accessory's object so the test can check that the second request
        // destroys it.
        var worn = SceneObject("Ac0010")!;
        Assert.Equal(0, h.Request("accessory_ac0032"));
        Assert.True(World.IsDestroyed(worn));
        // The new accessory's transform must be parented to the player's transform, the same
        // object, not a copy.
        var transform = (ManagedObject)SceneObject("Ac0032")!.GetField("Transform")!;
        Assert.Same(World.PlayerTransform, transform.GetField("Parent"));
    }

    [Fact]
    public void CostumeSwapGivesAnotherCostumeButNoirWhileNotAllowed()
    {
        using var h = new Harness();
        PastCostumeCooldown();
        Assert.Equal(0, h.Request("spawn_costume"));
        // Passing only means the swap ended on a costume other than these two names.
        Assert.DoesNotContain(Costume, new object[] { "Costume_Default", "Costume_A" });
    }

    [Fact]
    public void NoirFilterAppliesTheParamNamedNoir()
    {
        using var h = new Harness();
        Assert.Equal(0, h.Request("filter_noir"));
        Assert.Equal("Filter_Noir", CurrentFilterName);
    }

    [Theory]
    [InlineData("ada", false)]
    [InlineData("sherry", false)]
    [InlineData("leon", true)]
    [InlineData("claire", true)]
    public void CostumeSwapRefusedForOtherCharactersAndWithinTheCooldown(string character, bool afterSwap)
    {
        using var h = new Harness();
        PastCostumeCooldown();
        h.Host.Command($"player {character}");
        // For leon and claire a first swap succeeds and starts the cooldown, so the request below
        // falls inside it; ada and sherry skip this and are refused outright.
        if (afterSwap) Assert.Equal(0, h.Request("spawn_costume"));
        var costume = Costume;
        // Status 3 is the retry answer, and the costume read before it must be unchanged.
        Assert.Equal(3, h.Request("spawn_costume"));
        Assert.Equal(costume, Costume);
    }

    [Fact]
    public void NoirFilterRefusedWhenNoParamIsNamedNoir()
    {
        using var h = new Harness();
        // Rewrites every filter param name so none contains "Noir", leaving the request nothing to
        // match; the current filter must stay Filter_Default.
        foreach (var param in (ManagedObject[])World.PostEffectLayer.GetField("FilterParams")!)
            param.SetField("Name", ((string)param.GetField("Name")!).Replace("Noir", "Mono"));
        Assert.Equal(3, h.Request("filter_noir"));
        Assert.Equal("Filter_Default", CurrentFilterName);
    }
}
