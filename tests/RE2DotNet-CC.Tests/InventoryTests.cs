using REFrameworkNET;
using StandIn;

namespace RE2DotNet_CC.Tests;

/// <summary>
/// Inventory effects (issue 7). The world starts with slot 0 a Matilda (12 of 15 rounds, equipped),
/// slot 1 30 handgun rounds, slot 2 a green herb and slots 3-7 free.
/// </summary>
public class InventoryTests
{
    /// <summary>
    /// The index must be 0 to 7. The array is fetched again on each call, so later reads see the
    /// current slots.
    /// </summary>
    private static ManagedObject Slot(int i) => ((ManagedObject[])World.Inventory.GetField("_Slots")!)[i];
    private static int Get(int slot, string field) => World.Int(Slot(slot).GetField(field));
    private static int[] All(string field) => Enumerable.Range(0, 8).Select(i => Get(i, field)).ToArray();
    private static object? MainSlot => World.Inventory.GetField("MainSlot");

    /// <summary>Host commands (player X) and Crowd Control requests, separated by ';'; each request succeeds.</summary>
    private static void Setup(Harness h, string steps)
    {
        foreach (var step in steps.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (step.StartsWith("player ")) h.Host.Command(step);
            else Assert.Equal(0, h.Request(step));
        }
    }

    /// <summary>
    /// w870 fills the two free slots 3 and 4, both set to weapon type 11, while grenage takes only
    /// slot 3 as type 65. Slot 0 keeps type 1, slot 3's Number is the rounds loaded, and MainSlot
    /// must be the same object as slot 3.
    /// </summary>
    [Theory]
    [InlineData("giveweap_w870", new[] { 1, -1, -1, 11, 11, -1, -1, -1 }, 4)]
    [InlineData("giveweap_grenage", new[] { 1, -1, -1, 65, -1, -1, -1, -1 }, 1)]
    public void GiveWeaponFillsFreeSlotsOfItsSizeLoadedAndEquipped(string code, int[] weapons, int loaded)
    {
        using var h = new Harness();
        Assert.Equal(0, h.Request(code));
        Assert.Equal(weapons, All("WeaponType"));
        Assert.Equal(loaded, Get(3, "Number"));
        Assert.Same(Slot(3), MainSlot);
    }

    /// <summary>
    /// Handgun ammo joins the 30-round stack in slot 1 to make 45. Shotgun ammo and the spray have
    /// no stack, so they land in slot 3, the first free one.
    /// </summary>
    [Theory]
    [InlineData("giveammo_handgun", 1, 15, 45)]
    [InlineData("giveammo_shotgun", 3, 16, 5)]
    [InlineData("giveheal_spray", 3, 1, 1)]
    public void GiveAmmoOrHealingGoesOnItsStackOrInAFreeSlot(string code, int slot, int itemId, int number)
    {
        using var h = new Harness();
        Assert.Equal(0, h.Request(code));
        Assert.Equal(itemId, Get(slot, "ItemID"));
        Assert.Equal(number, Get(slot, "Number"));
    }

    [Fact]
    public void EmptyThenFillTheEquippedWeapon()
    {
        using var h = new Harness();
        // Emptying takes the equipped Matilda from 12 rounds to 0, and filling then brings it to
        // 15.
        Assert.Equal(0, h.Request("emptyweap"));
        Assert.Equal(0, Get(0, "Number"));
        Assert.Equal(0, h.Request("fillweap"));
        Assert.Equal(15, Get(0, "Number"));
    }

    [Theory]
    [InlineData("unequipweap", 1)]
    [InlineData("takeweap", -1)]
    public void UnequipKeepsTheWeaponTakeRemovesIt(string code, int weaponLeft)
    {
        using var h = new Harness();
        // Both codes clear MainSlot. unequipweap leaves WeaponType 1 in slot 0, while takeweap
        // sets it to -1.
        Assert.Equal(0, h.Request(code));
        Assert.Null(MainSlot);
        Assert.Equal(weaponLeft, Get(0, "WeaponType"));
    }

    [Fact]
    public void TakeAmmoTakesHalfAPackageToTwoPackages()
    {
        using var h = new Harness();
        Assert.Equal(0, h.Request("takeammo"));
        // The amount taken from slot 1's 30 rounds must be at least 7 and at most all 30.
        Assert.InRange(30 - Get(1, "Number"), 7, 30);
    }

    [Fact]
    public void TakeHealTakesTheHerb()
    {
        using var h = new Harness();
        Assert.Equal(0, h.Request("takeheal"));
        Assert.Equal(0, Get(2, "ItemID"));
    }

    [Theory]
    [InlineData("upgradeheal", 1)]
    [InlineData("downgradeheal", 2)]
    public void UpgradeAndDowngradeTurnEveryHealingStackIntoOne(string code, int itemId)
    {
        using var h = new Harness();
        // After giveheal_herbr and giveheal_herbgg, slots 2, 3 and 4 each hold a healing item; the
        // job must turn all three into the same ItemID.
        Setup(h, "giveheal_herbr; giveheal_herbgg");
        Assert.Equal(0, h.Request(code));
        Assert.Equal(new[] { itemId, itemId, itemId }, new[] { Get(2, "ItemID"), Get(3, "ItemID"), Get(4, "ItemID") });
    }

    /// <summary>
    /// Each row is a state in which the job has nothing it may do. Examples are another character's
    /// item without AllWeapons, too few free slots left after earlier gives, an unequipped or taken
    /// weapon, Sherry, or an item that is already gone or already upgraded.
    /// </summary>
    [Theory]
    [InlineData("", "giveweap_matilda")]
    [InlineData("", "giveweap_quick")]
    [InlineData("", "giveammo_acid")]
    [InlineData("giveweap_w870; giveweap_mq11", "giveweap_gm79")]
    [InlineData("giveweap_w870; giveweap_mq11; giveheal_spray", "giveweap_knife")]
    [InlineData("giveweap_w870; giveweap_mq11; giveheal_spray", "giveammo_shotgun")]
    [InlineData("giveweap_w870; giveweap_mq11; giveheal_spray", "giveheal_herbg")]
    [InlineData("unequipweap", "emptyweap")]
    [InlineData("unequipweap", "fillweap")]
    [InlineData("takeweap", "unequipweap")]
    [InlineData("takeweap", "takeweap")]
    [InlineData("player sherry", "emptyweap")]
    [InlineData("player sherry", "fillweap")]
    [InlineData("player sherry", "unequipweap")]
    [InlineData("player sherry", "takeweap")]
    [InlineData("player sherry", "takeammo")]
    [InlineData("takeheal", "takeheal")]
    [InlineData("", "downgradeheal")]
    [InlineData("upgradeheal", "upgradeheal")]
    public void RefusedJobAnswersRetryAndChangesNothing(string setup, string code)
    {
        using var h = new Harness();
        Setup(h, setup);
        var before = World.DescribeInventory();
        Assert.Equal(3, h.Request(code));
        Assert.Equal(before, World.DescribeInventory());
    }

    [Fact]
    public void TakeAmmoIsRefusedOnceNoneIsLeft()
    {
        using var h = new Harness();
        // At most five takes are made, stopping once slot 1 is empty; at 7 or more rounds per
        // take, 30 rounds run out within five.
        for (var i = 0; i < 5 && Get(1, "ItemID") != 0; i++) Assert.Equal(0, h.Request("takeammo"));
        Assert.Equal(0, Get(1, "ItemID"));
        Assert.Equal(3, h.Request("takeammo"));
    }

    [Theory]
    [InlineData("giveweap_quick", "WeaponType", 4)]
    [InlineData("giveammo_acid", "ItemID", 22)]
    public void AllWeaponsLetsInAnotherCharactersWeaponAndAmmo(string code, string field, int id)
    {
        // With AllWeapons on, the other character's weapon and ammo land in slot 3, the first free
        // slot.
        using var h = new Harness("{\"AllWeapons\": true}");
        Assert.Equal(0, h.Request(code));
        Assert.Equal(id, Get(3, field));
    }
}
