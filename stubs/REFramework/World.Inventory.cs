// Stand-in for the game's inventory: the InventoryManager singleton and the player's Inventory of
// 8 slots, reached through the player condition's <Inventory>k__BackingField. A slot holds an item
// stack (ItemID, Number of MaxNumber) or a weapon (WeaponType, Number = rounds loaded); a two-slot
// weapon fills the next slot too. It starts with a Matilda loaded with handgun ammo and equipped,
// a stack of handgun ammo and a green herb.
using System;
using System.Linq;
using REFrameworkNET;

namespace StandIn
{
    public static partial class World
    {
        // The plug-in's ItemData ids that the world needs: what it starts with, and the weapons
        // that take two slots (w870, mq11, le5, gm79, flame, spark, atm4, antitank).
        private const int MatildaId = 1, HandgunAmmoId = 15, GreenHerbId = 2;
        private static readonly int[] TwoSlotWeaponIds = { 11, 21, 23, 42, 43, 44, 45, 49 };

        /// <summary>How many of one item a slot holds at most.</summary>
        private const int ItemStackMax = 60;

        public static ManagedObject Inventory { get; private set; } = null!;
        public static ManagedObject InventoryManager { get; private set; } = null!;

        static partial void BuildInventory()
        {
            var slotType = new TypeDefinition("app.ropeway.gamemastering.InventoryManager.PrimitiveSlot")
                .DefProperty("Number").DefProperty("MaxNumber", setter: false).DefProperty("WeaponType", setter: false)
                .DefProperty("Index", setter: false).DefProperty("ItemID")
                .Def("set_ItemID", (self, args) => { SetItem(self!, Int(args[0])); return null; })
                .Def("get_IsBlank", (self, _) => IsBlank(self!));
            var slots = new ManagedObject[8];
            for (int i = 0; i < slots.Length; i++)
            {
                slots[i] = new ManagedObject(slotType, $"Slot[{i}]")
                    .Init("Index", i).Init("ItemID", 0).Init("Number", 0).Init("MaxNumber", 0).Init("WeaponType", -1);
            }
            slots[0].Init("WeaponType", MatildaId).Init("Number", 12).Init("MaxNumber", 15).Init("BulletID", HandgunAmmoId);
            slots[1].Init("ItemID", HandgunAmmoId).Init("Number", 30).Init("MaxNumber", ItemStackMax);
            slots[2].Init("ItemID", GreenHerbId).Init("Number", 1).Init("MaxNumber", ItemStackMax);

            Inventory = new ManagedObject(new TypeDefinition("app.ropeway.gamemastering.Inventory")
                .DefField("_CurrentSlotSize").DefField("_Slots").DefProperty("MainSlot"), "Inventory");
            Inventory.Init("_CurrentSlotSize", slots.Length).Init("_Slots", slots).Init("MainSlot", slots[0]);
            Condition.GetTypeDefinition()!.DefField("<Inventory>k__BackingField");
            Condition.Init("<Inventory>k__BackingField", Inventory);

            InventoryManager = new ManagedObject(new TypeDefinition("app.ropeway.gamemastering.InventoryManager")
                .Def("addAndEquipMainWeapon", (_, args) => { AddAndEquipMainWeapon(Int(args[0]), Int(args[1]), Int(args[2])); return null; })
                .Def("reduceItem", (_, args) => { ReduceItem(Int(args[0]), Int(args[1])); return null; })
                .Def("removeWeapon", (_, args) => { RemoveWeapon(Int(args[0])); return null; }), "InventoryManager");
            API.ManagedSingletons["app.ropeway.gamemastering.InventoryManager"] = InventoryManager;
        }

        private static ManagedObject[] Slots() => (ManagedObject[])Inventory.GetField("_Slots")!;

        private static bool IsBlank(UnifiedObject slot) =>
            Int(slot.GetField("ItemID")) <= 0 && Int(slot.GetField("WeaponType")) < 0;

        /// <summary>A blank slot given an item holds one of it.</summary>
        private static void SetItem(UnifiedObject slot, int itemId)
        {
            var wasBlank = IsBlank(slot);
            slot.SetField("ItemID", itemId);
            if (!wasBlank || itemId <= 0) return;
            if (Int(slot.GetField("Number")) == 0) slot.SetField("Number", 1);
            slot.SetField("MaxNumber", ItemStackMax);
        }

        private static void Blank(UnifiedObject slot)
        {
            slot.SetField("ItemID", 0);
            slot.SetField("WeaponType", -1);
            slot.SetField("Number", 0);
            slot.SetField("MaxNumber", 0);
        }

        /// <summary>Puts the weapon, loaded with count rounds, in the first free slot (pair) and equips it.</summary>
        private static void AddAndEquipMainWeapon(int weaponId, int count, int bulletId)
        {
            var size = TwoSlotWeaponIds.Contains(weaponId) ? 2 : 1;
            var slots = Slots().Take(Int(Inventory.GetField("_CurrentSlotSize"))).ToArray();
            var first = Enumerable.Range(0, Math.Max(0, slots.Length - size + 1))
                .FirstOrDefault(i => slots.Skip(i).Take(size).All(IsBlank), -1);
            if (first < 0) return;
            foreach (var slot in slots.Skip(first).Take(size)) slot.SetField("WeaponType", weaponId);
            slots[first].SetField("Number", count);
            slots[first].SetField("MaxNumber", count);
            slots[first].SetField("BulletID", bulletId);
            Inventory.SetField("MainSlot", slots[first]);
        }

        /// <summary>Takes amount of the item from its stacks in slot order; an emptied stack is blanked.</summary>
        private static void ReduceItem(int itemId, int amount)
        {
            foreach (var slot in Slots().Where(s => !IsBlank(s) && Int(s.GetField("ItemID")) == itemId))
            {
                if (amount <= 0) break;
                var number = Int(slot.GetField("Number"));
                var take = Math.Min(amount, number);
                amount -= take;
                if (take == number) Blank(slot);
                else slot.SetField("Number", number - take);
            }
        }

        /// <summary>Blanks the slots holding the weapon; it is unequipped if it was the main one.</summary>
        private static void RemoveWeapon(int weaponId)
        {
            foreach (var slot in Slots().Where(s => Int(s.GetField("WeaponType")) == weaponId))
            {
                if (Inventory.GetField("MainSlot") == slot) Inventory.SetField("MainSlot", null);
                Blank(slot);
            }
        }

        /// <summary>Host: one line listing the inventory's slots, the main one marked with *.</summary>
        public static string DescribeInventory()
        {
            var main = Inventory.GetField("MainSlot");
            return "inventory: " + string.Join(" | ", Slots().Select(s =>
                (s == main ? "*" : "") + (IsBlank(s) ? "-"
                    : Int(s.GetField("WeaponType")) >= 0 ? $"weapon {s.GetField("WeaponType")} {s.GetField("Number")}/{s.GetField("MaxNumber")}"
                    : $"item {s.GetField("ItemID")} x{s.GetField("Number")}")));
        }
    }
}
