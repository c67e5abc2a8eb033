/*
 * Edits the game's inventory and its active enemies through REFramework calls on managed objects,
 * probing method names with FindMethod before calling them and trying several name variants in
 * turn, so each action falls back to a lower-level edit when a method is absent. Inventory work
 * reads _CurrentSlotSize and _Slots from GetInventory and walks slots with GetSlotAtIndex.
 * GetInventoryItems turns the occupied slots into (slot, item id, count) entries that the ammo,
 * healing and reduction helpers share. Enemy HP actions collect the EnemyManager's list through
 * GetAllActiveEnemies and send every change through TryAdjustEnemyHitPoint. Size and speed effects
 * store each enemy's own value in shared dictionaries when they start and put it back once the
 * timer's Tick reports the end, so a Start call must come before the matching Update calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using REFrameworkNET;

namespace RE2DotNet_CC
{
    /// <summary>
    /// Game state management - inventory, player state, enemies
    /// </summary>
    public partial class GameState
    {
        // ==================== INVENTORY MANAGEMENT ====================

        /// <summary>
        /// Add weapon to inventory.
        /// </summary>
        public bool AddWeapon(string weaponKey, int weaponId, bool isBig, int ammoAmount)
        {
            // Every failure is logged and reported as false, including exceptions thrown by the
            // game calls, so callers never see an exception from here.
            try
            {
                // The manager is needed for addAndEquipMainWeapon and ResolveBulletId. Without it
                // the method returns false before it reads or changes the inventory.
                var inventoryManager = API.GetManagedSingleton("app.ropeway.gamemastering.InventoryManager");
                if (inventoryManager == null)
                {
                    LogError("GameState: InventoryManager not found");
                    return false;
                }

                // Duplicate check. If the inventory, its slot count or its slot list can't be
                // read, the check is skipped and the add goes ahead.
                var inv = GetInventory();
                if (inv != null)
                {
                    var currentSlotSizeObj = inv.GetField("_CurrentSlotSize");
                    if (currentSlotSizeObj != null)
                    {
                        var currentSlotSize = Convert.ToInt32(currentSlotSizeObj);
                        var slots = inv.GetField("_Slots");

                        if (slots != null)
                        {
                            for (int i = 0; i < currentSlotSize; i++)
                            {
                                var slot = GetSlotAtIndex(slots, i);
                                if (slot == null) continue;

                                var isBlankObj = slot.Call("get_IsBlank");
                                // A null IsBlank result counts as blank here, so such slots are
                                // skipped. GetInventoryItems treats a null result the other way,
                                // as occupied.
                                bool isBlank = isBlankObj == null || Convert.ToBoolean(isBlankObj);
                                if (isBlank) continue;

                                var slotWeaponIdObj = slot.Call("get_WeaponType");
                                // A slot that already holds the same weapon id stops the add with
                                // false, so the same weapon type is never added twice through this
                                // method.
                                if (slotWeaponIdObj != null && Convert.ToInt32(slotWeaponIdObj) == weaponId)
                                {
                                    LogInfo($"GameState: Weapon {weaponId} already exists in inventory");
                                    return false;
                                }
                            }
                        }
                    }
                }

                // FindEmptySlot receives the weapon's size flag. A negative result means there is
                // no room of that size, and nothing is added.
                int emptySlotIndex = FindEmptySlot(isBig);
                if (emptySlotIndex < 0)
                {
                    LogError($"GameState: No space for weapon (big={isBig})");
                    return false;
                }

                // Unknown weapon keys, and keys whose ammo entry is missing from
                // ItemData.AmmoItems, fall back to item id 1. For example, "w870" uses
                // AmmoItems["shotgun"] when that key exists.
                int ammoItemId = GetDefaultAmmoItemIdForWeapon(weaponKey) ?? 1;
                // Converts the ammo item id into the id the game's bullet fields use. When no
                // converter method answers, the item id itself comes back.
                int bulletId = ResolveBulletId(inventoryManager, ammoItemId);

                // "grenade" and "flash" are always added with a count of 1, whatever ammoAmount
                // is. The logged ammo value still shows ammoAmount.
                if (weaponKey == "grenade" || weaponKey == "flash")
                {
                    inventoryManager.Call("addAndEquipMainWeapon", weaponId, 1, bulletId);
                }
                else
                {
                    inventoryManager.Call("addAndEquipMainWeapon", weaponId, ammoAmount, bulletId);
                }

                // Both follow-up steps swallow their own errors, so neither can turn a weapon that
                // was already added into a false result.
                TrySetWeaponBulletType(weaponId, ammoItemId, bulletId);
                DumpWeaponSlotInfo(weaponId);

                LogInfo($"GameState: Added weapon {weaponId} (big={isBig}, ammo={ammoAmount})");
                return true;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error adding weapon - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Finds the first slot whose WeaponType equals weaponId, whether or not it is blank. On
        /// that slot it calls each setter from the list that the slot's type defines, then stops
        /// looking. All errors are swallowed, so a failure leaves whatever was already written in
        /// place.
        /// </summary>
        private void TrySetWeaponBulletType(int weaponId, int bulletItemId, int bulletId)
        {
            try
            {
                var inv = GetInventory();
                if (inv == null) return;

                var currentSlotSizeObj = inv.GetField("_CurrentSlotSize");
                if (currentSlotSizeObj == null) return;
                int currentSlotSize = Convert.ToInt32(currentSlotSizeObj);

                var slots = inv.GetField("_Slots");
                if (slots == null) return;

                for (int i = 0; i < currentSlotSize; i++)
                {
                    var slot = GetSlotAtIndex(slots, i);
                    if (slot == null) continue;

                    var slotWeaponIdObj = slot.Call("get_WeaponType");
                    if (slotWeaponIdObj == null || Convert.ToInt32(slotWeaponIdObj) != weaponId)
                        continue;

                    // Only the first matching slot is handled. Both a missing type definition and
                    // the end of the setter loop return without looking at later slots.
                    var typeDef = slot.GetTypeDefinition();
                    if (typeDef == null)
                        return;

                    string[] bulletSetters = { "set_BulletItemID", "set_BulletItemId", "set_BulletID", "set_BulletId", "set_BulletType", "set_Bullet" };
                    foreach (var setter in bulletSetters)
                    {
                        if (typeDef.FindMethod(setter) == null)
                            continue;

                        // Setters whose name contains "Item" get the item id, and the rest get the
                        // bullet id. For example, set_BulletItemID receives bulletItemId and
                        // set_BulletType receives bulletId.
                        if (setter.IndexOf("Item", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            slot.Call(setter, bulletItemId);
                        }
                        else
                        {
                            slot.Call(setter, bulletId);
                            var currentBulletObj = slot.Call("get_BulletID") ?? slot.Call("get_BulletId") ?? slot.Call("get_BulletType");
                            // If the value read back is not bulletId, the same setter is called
                            // again with the item id. The retry is skipped when the two ids are
                            // equal, because it would repeat the same call.
                            if (currentBulletObj != null && Convert.ToInt32(currentBulletObj) != bulletId && bulletItemId != bulletId)
                            {
                                slot.Call(setter, bulletItemId);
                            }
                        }
                    }
                    return;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logging only; nothing in the game is changed. For the first slot holding weaponId, it
        /// lists every method name on the slot's type that contains "Bullet" or "Ammo" (ignoring
        /// case), then logs the current bullet id if one of the getters returns a value.
        /// </summary>
        private void DumpWeaponSlotInfo(int weaponId)
        {
            try
            {
                var inv = GetInventory();
                if (inv == null) return;

                var currentSlotSizeObj = inv.GetField("_CurrentSlotSize");
                if (currentSlotSizeObj == null) return;
                int currentSlotSize = Convert.ToInt32(currentSlotSizeObj);

                var slots = inv.GetField("_Slots");
                if (slots == null) return;

                for (int i = 0; i < currentSlotSize; i++)
                {
                    var slot = GetSlotAtIndex(slots, i);
                    if (slot == null) continue;

                    var slotWeaponIdObj = slot.Call("get_WeaponType");
                    if (slotWeaponIdObj == null || Convert.ToInt32(slotWeaponIdObj) != weaponId)
                        continue;

                    var typeDef = slot.GetTypeDefinition();
                    if (typeDef == null)
                        return;

                    var methodNames = new List<string>();
                    foreach (var method in typeDef.Methods)
                    {
                        var name = method.Name;
                        if (name.IndexOf("Bullet", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Ammo", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            methodNames.Add(name);
                        }
                    }

                    LogInfo($"GameState: Weapon slot {i} for weapon {weaponId} has bullet/ammo methods: {string.Join(", ", methodNames)}");

                    // The first non-null result of the three getters is used, in the order shown.
                    // If all three return null, only the method list is logged.
                    var bulletIdObj = slot.Call("get_BulletID") ?? slot.Call("get_BulletId") ?? slot.Call("get_BulletType");
                    if (bulletIdObj != null)
                    {
                        LogInfo($"GameState: Slot {i} BulletID={Convert.ToInt32(bulletIdObj)}");
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                LogInfo($"GameState: DumpWeaponSlotInfo failed - {ex.Message}");
            }
        }

        /// <summary>
        /// Maps a weapon key to its ammo item id through ItemData.AmmoItems. Unknown keys give
        /// null, which AddWeapon replaces with 1.
        /// </summary>
        private int? GetDefaultAmmoItemIdForWeapon(string weaponKey)
        {
            switch (weaponKey)
            {
                case "matilda":
                case "jmb":
                case "sls60":
                    return TryGetAmmoItemId("handgun");
                case "m19":
                case "quick":
                    return TryGetAmmoItemId("large");
                case "w870":
                    return TryGetAmmoItemId("shotgun");
                case "lightning":
                    return TryGetAmmoItemId("mag");
                case "flame":
                    return TryGetAmmoItemId("fuel");
                case "mq11":
                    return TryGetAmmoItemId("submachine");
                case "gm79":
                    // "gm79" prefers acid rounds if the player holds some. Otherwise it uses the
                    // flame entry, and the acid id (possibly null) only when flame is missing from
                    // the table.
                    return SelectAmmoItemId("acid", "flame");
                case "spark":
                    return TryGetAmmoItemId("needle");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null when the key is absent from ItemData.AmmoItems, so callers can tell a
        /// missing entry from a real id.
        /// </summary>
        private int? TryGetAmmoItemId(string ammoKey)
        {
            return ItemData.AmmoItems.TryGetValue(ammoKey, out var itemId) ? itemId : null;
        }

        /// <summary>
        /// Order of choice: the primary id if the inventory holds it; otherwise the fallback id if
        /// the table has it, even when none is held; otherwise the primary, which may be null. For
        /// example, with no acid held and a flame entry defined, the result is the flame id.
        /// </summary>
        private int? SelectAmmoItemId(string primaryAmmoKey, string fallbackAmmoKey)
        {
            var primary = TryGetAmmoItemId(primaryAmmoKey);
            var fallback = TryGetAmmoItemId(fallbackAmmoKey);

            if (primary != null && HasInventoryItemId(primary.Value))
                return primary;

            if (fallback != null)
                return fallback;

            return primary;
        }

        /// <summary>
        /// Scans the GetInventoryItems snapshot. Any occupied slot with a matching item id makes
        /// this true, since counts in that list are at least 1.
        /// </summary>
        private bool HasInventoryItemId(int itemId)
        {
            foreach (var (_, invItemId, invCount) in GetInventoryItems())
            {
                if (invItemId == itemId && invCount > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Tries each converter name in order on the InventoryManager's type. The first method that
        /// exists and returns non-null gives the bullet id. If the type definition is missing, no
        /// name exists, every call returns null, or an exception is thrown, ammoItemId is returned
        /// unchanged.
        /// </summary>
        private int ResolveBulletId(ManagedObject inventoryManager, int ammoItemId)
        {
            try
            {
                var typeDef = inventoryManager.GetTypeDefinition();
                if (typeDef == null)
                    return ammoItemId;

                string[] methodNames =
                {
                    "getBulletIDFromItemID",
                    "getBulletIDFromItemId",
                    "getBulletIdFromItemID",
                    "getBulletIdFromItemId",
                    "getBulletTypeFromItemID",
                    "getBulletTypeFromItemId",
                    "getBulletIDFromItem",
                    "getBulletIdFromItem",
                    "getBulletTypeFromItem",
                    "getBulletTypeByItemID",
                    "getBulletIdByItemId"
                };

                foreach (var methodName in methodNames)
                {
                    if (typeDef.FindMethod(methodName) == null)
                        continue;

                    var result = inventoryManager.Call(methodName, ammoItemId);
                    if (result != null)
                        return Convert.ToInt32(result);
                }
            }
            catch
            {
            }

            return ammoItemId;
        }

        /// <summary>
        /// Accepts the two shapes _Slots can take: a plain .NET array, or a managed list read
        /// through get_Item. Any other shape, an element that is not a ManagedObject, or an
        /// exception gives null.
        /// </summary>
        private ManagedObject GetSlotAtIndex(object slots, int index)
        {
            try
            {
                if (slots is Array arr)
                {
                    // Only the upper bound is checked. A negative index makes GetValue throw, and
                    // the catch turns that into null.
                    if (index >= arr.Length) return null;
                    return arr.GetValue(index) as ManagedObject;
                }

                if (slots is ManagedObject mo)
                {
                    // If the int index gives null, the same call is tried with a uint index.
                    var result = mo.Call("get_Item", index) ?? mo.Call("get_Item", (uint)index);
                    return result as ManagedObject;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the inventory exists, the slot count is positive, and _Slots is
        /// non-null. The out values are reset first, so a failure before either is read leaves null
        /// and 0.
        /// </summary>
        private bool TryGetInventorySlots(out object slotsObj, out int numSlots)
        {
            slotsObj = null;
            numSlots = 0;

            try
            {
                var inv = GetInventory();
                if (inv == null) return false;

                var currentSlotSizeObj = inv.GetField("_CurrentSlotSize");
                if (currentSlotSizeObj == null) return false;

                numSlots = Convert.ToInt32(currentSlotSizeObj);
                if (numSlots <= 0) return false;

                slotsObj = inv.GetField("_Slots");
                return slotsObj != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a snapshot of the occupied slots, keeping each slot object so callers can edit it
        /// in place. It skips slots that report blank, have no item id, or have an id of 0 or
        /// below. When the slots can't be read, the list is empty.
        /// </summary>
        private List<(ManagedObject slot, int itemId, int number)> GetInventoryItems()
        {
            var items = new List<(ManagedObject slot, int itemId, int number)>();
            if (!TryGetInventorySlots(out var slotsObj, out int numSlots) || slotsObj == null)
                return items;

            for (int i = 0; i < numSlots; i++)
            {
                var slot = GetSlotAtIndex(slotsObj, i);
                if (slot == null) continue;

                var isBlankObj = slot.Call("get_IsBlank");
                // Unlike AddWeapon, a null IsBlank counts as occupied here, so such a slot is
                // listed if it has a positive item id.
                bool isBlank = isBlankObj != null && Convert.ToBoolean(isBlankObj);
                if (isBlank) continue;

                var itemIdObj = slot.Call("get_ItemID");
                if (itemIdObj == null) continue;

                int itemId = Convert.ToInt32(itemIdObj);
                if (itemId <= 0) continue;

                // A slot without a readable Number counts as holding one item.
                int count = 1;
                var numberObj = slot.Call("get_Number");
                if (numberObj != null)
                {
                    // The count is raised to at least 1. For example, Number 0 is listed as 1 and
                    // Number 15 as 15, so a listed entry never has a count below 1.
                    count = Math.Max(1, Convert.ToInt32(numberObj));
                }

                items.Add((slot, itemId, count));
            }

            return items;
        }

        /// <summary>
        /// Prefers the slot's own clear method. Without it, the code applies whichever of
        /// set_IsForceBlank(true), set_ItemID(0) and set_Number(0) the type defines. It returns
        /// true even when none of them exist or the type definition is null, and false only when an
        /// exception is thrown.
        /// </summary>
        private bool TryClearSlot(ManagedObject slot)
        {
            try
            {
                var slotTypeDef = slot.GetTypeDefinition();
                if (slotTypeDef?.FindMethod("clear") != null)
                {
                    slot.Call("clear");
                    return true;
                }

                if (slotTypeDef?.FindMethod("set_IsForceBlank") != null)
                {
                    slot.Call("set_IsForceBlank", true);
                }

                if (slotTypeDef?.FindMethod("set_ItemID") != null)
                {
                    slot.Call("set_ItemID", 0);
                }

                if (slotTypeDef?.FindMethod("set_Number") != null)
                {
                    slot.Call("set_Number", 0);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes amount units of itemId. An amount of zero or less returns false at once.
        /// </summary>
        private bool TryReduceItemCount(int itemId, int amount)
        {
            try
            {
                if (amount <= 0)
                    return false;

                var inventoryManager = API.GetManagedSingleton("app.ropeway.gamemastering.InventoryManager");
                var invManTypeDef = inventoryManager?.GetTypeDefinition();
                // If InventoryManager has reduceItem, that call does all the work, and the result
                // is true without checking how many were actually held.
                if (inventoryManager != null && invManTypeDef?.FindMethod("reduceItem") != null)
                {
                    inventoryManager.Call("reduceItem", itemId, amount);
                    return true;
                }

                // Fallback: takes units from each matching slot in snapshot order. A slot that is
                // used up is cleared; otherwise its Number is lowered.
                int remaining = amount;
                foreach (var (slot, invItemId, currentCount) in GetInventoryItems())
                {
                    if (invItemId != itemId)
                        continue;

                    int available = currentCount;
                    if (available <= 0)
                        continue;

                    // Example: amount 20 with slots holding 15 and 10. The first slot gives 15 and
                    // is cleared, leaving 5. The second is set to 10 minus 5, which is 5.
                    // Remaining reaches 0, the loop breaks, and the result is true.
                    int reduceBy = Math.Min(remaining, available);
                    remaining -= reduceBy;

                    if (reduceBy >= available)
                    {
                        // The result of TryClearSlot is ignored here.
                        TryClearSlot(slot);
                    }
                    else
                    {
                        slot.Call("set_Number", available - reduceBy);
                    }

                    if (remaining <= 0)
                        break;
                }

                // True only if the full amount was removed. A partial removal stays applied but
                // returns false.
                return remaining <= 0;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Take random ammo from inventory.
        /// </summary>
        public bool TryTakeRandomAmmo(out string ammoKey, out int removedAmount)
        {
            // Both outputs start empty, so a false result before a choice is made leaves ammoKey
            // null and removedAmount 0.
            ammoKey = null;
            removedAmount = 0;

            // Adds up counts per ammo item id across all slots. Ammo split over several slots is
            // one entry with the summed count.
            var availableAmmo = new Dictionary<int, int>();
            foreach (var (slot, itemId, count) in GetInventoryItems())
            {
                if (!ItemData.AmmoItems.ContainsValue(itemId))
                    continue;

                if (!availableAmmo.TryGetValue(itemId, out int total))
                    total = 0;

                availableAmmo[itemId] = total + count;
            }

            if (availableAmmo.Count == 0)
            {
                return false;
            }

            var availableAmmoIds = availableAmmo.Keys.ToList();
            // Each held ammo type is equally likely, whatever its count.
            int ammoId = availableAmmoIds[_random.Next(availableAmmoIds.Count)];
            int available = availableAmmo[ammoId];

            // Reverse lookup in AmmoItems: the first key whose value is the chosen id.
            ammoKey = ItemData.AmmoItems.FirstOrDefault(kvp => kvp.Value == ammoId).Key;

            // A null key, or a key missing from ItemData.AmmoAmounts, leaves the package size at
            // 1.
            int standardPackageSize = 1;
            if (ammoKey != null && ItemData.AmmoAmounts.TryGetValue(ammoKey, out int packageAmount))
            {
                standardPackageSize = Math.Max(1, packageAmount);
            }

            // The take is between half a package and two packages, capped by what is held. For
            // example, package 15 and 40 held gives max min(40,30)=30 and min min(30,7)=7, so 7 to
            // 30 are taken. With 3 held, max and min are both 3. With a package of 1, the min is 1
            // and the max is at most 2.
            int maxTakeAmount = Math.Max(1, Math.Min(available, Math.Max(1, standardPackageSize * 2)));
            int minTakeAmount = Math.Min(maxTakeAmount, Math.Max(1, standardPackageSize / 2));
            // Random.Next's upper bound is exclusive, hence the + 1 so that maxTakeAmount itself
            // can be drawn.
            int takeAmount = _random.Next(minTakeAmount, maxTakeAmount + 1);
            if (takeAmount > available)
                takeAmount = available;

            // On false, removedAmount stays 0 while ammoKey keeps the chosen key, and slots may
            // already be partly reduced by the fallback path.
            if (TryReduceItemCount(ammoId, takeAmount))
            {
                removedAmount = takeAmount;
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Remove random healing item from inventory.
        /// </summary>
        public bool TryTakeRandomHealingItem(out int itemId)
        {
            // -1 marks "nothing taken". It is replaced by the chosen id before the removal is
            // tried.
            itemId = -1;

            // Holds one entry per unit, so the choice is weighted by count. For example, with 3 of
            // one item and 1 of another, the first is picked with a 3 in 4 chance.
            var availableItems = new List<int>();

            foreach (var (_, invItemId, count) in GetInventoryItems())
            {
                if (!ItemData.HealingItems.ContainsValue(invItemId))
                    continue;

                for (int i = 0; i < count; i++)
                    availableItems.Add(invItemId);
            }

            if (availableItems.Count == 0)
            {
                return false;
            }

            itemId = availableItems[_random.Next(availableItems.Count)];
            // itemId keeps the chosen id even when the removal fails and false is returned.
            return TryReduceItemCount(itemId, 1);
        }
        
        /// <summary>
        /// Remove equipped weapon.
        /// </summary>
        public bool TryRemoveEquippedWeapon()
        {
            // Tries, in order: InventoryManager.removeWeapon with the main slot's weapon type,
            // then the slot's own remove method, then TryClearSlot. It returns false when there is
            // no inventory, no main slot, no readable weapon type, or an exception.
            try
            {
                var inv = GetInventory();
                if (inv == null)
                    return false;

                var mainSlot = inv.Call("get_MainSlot") as ManagedObject;
                if (mainSlot == null)
                    return false;

                var weaponTypeObj = mainSlot.Call("get_WeaponType");
                if (weaponTypeObj == null)
                    return false;

                var inventoryManager = API.GetManagedSingleton("app.ropeway.gamemastering.InventoryManager");
                var invManTypeDef = inventoryManager?.GetTypeDefinition();
                if (inventoryManager != null && invManTypeDef?.FindMethod("removeWeapon") != null)
                {
                    // The weapon type is passed exactly as the getter returned it, without
                    // conversion.
                    inventoryManager.Call("removeWeapon", weaponTypeObj);
                    return true;
                }

                if (mainSlot.GetTypeDefinition()?.FindMethod("remove") != null)
                {
                    mainSlot.Call("remove");
                    return true;
                }

                return TryClearSlot(mainSlot);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Empty the equipped weapon's loaded rounds (its main slot's count).
        /// </summary>
        public bool TryEmptyEquippedWeaponAmmo()
        {
            // Returns true whenever a main slot object exists. The slot's weapon type is not
            // checked.
            var mainSlot = GetInventory()?.Call("get_MainSlot") as ManagedObject;
            if (mainSlot == null)
                return false;

            mainSlot.Call("set_Number", 0);
            return true;
        }

        /// <summary>
        /// Fill the equipped weapon's loaded rounds up to its slot's maximum.
        /// </summary>
        public bool TryFillEquippedWeaponAmmo()
        {
            var mainSlot = GetInventory()?.Call("get_MainSlot") as ManagedObject;
            // The slot's own MaxNumber is the target. If it can't be read, false is returned and
            // Number is left unchanged.
            var maxNumber = mainSlot?.Call("get_MaxNumber");
            if (mainSlot == null || maxNumber == null)
                return false;

            mainSlot.Call("set_Number", Convert.ToInt32(maxNumber));
            return true;
        }

        /// <summary>
        /// Unequip the equipped weapon; it stays in the inventory.
        /// </summary>
        public bool TryUnequipWeapon()
        {
            var inv = GetInventory();
            if (inv == null)
                return false;

            // The null is wrapped in an array so that Call receives one argument whose value is
            // null, rather than a null argument array.
            inv.Call("set_MainSlot", new object[] { null! });
            return true;
        }
        
        /// <summary>
        /// Downgrade all healing items to green herbs.
        /// </summary>
        public int DowngradeHealingItems()
        {
            // Every healing slot that is not already a green herb becomes a single green herb, so
            // a stack of 3 becomes 1. The return value is the number of slots changed, and 0 when
            // "herbg" is missing from ItemData.HealingItems.
            int downgraded = 0;
            if (!ItemData.HealingItems.TryGetValue("herbg", out int herbItemId))
                return 0;

            foreach (var (slot, itemId, count) in GetInventoryItems())
            {
                if (!ItemData.HealingItems.ContainsValue(itemId))
                    continue;

                if (itemId == herbItemId)
                    continue;

                // The id is written before the count. Both are direct slot writes with no check of
                // the result.
                slot.Call("set_ItemID", herbItemId);
                slot.Call("set_Number", 1);

                downgraded++;
            }

            return downgraded;
        }

        /// <summary>
        /// Upgrade all healing items to green spray.
        /// </summary>
        public int UpgradeHealingItems()
        {
            // Mirror of DowngradeHealingItems with "spray" as the target: each other healing slot
            // becomes one spray, and the number of changed slots is returned.
            int upgraded = 0;
            if (!ItemData.HealingItems.TryGetValue("spray", out int sprayItemId))
                return 0;

            foreach (var (slot, itemId, count) in GetInventoryItems())
            {
                if (!ItemData.HealingItems.ContainsValue(itemId))
                    continue;

                if (itemId == sprayItemId)
                    continue;

                slot.Call("set_ItemID", sprayItemId);
                slot.Call("set_Number", 1);

                upgraded++;
            }

            return upgraded;
        }

        // ==================== ENEMY CONTROL ====================

        /// <summary>
        /// Get all active enemies in the game.
        /// </summary>
        private IEnumerable GetAllActiveEnemies()
        {
            // Reads EnemyManager's ActiveEnemyList backing field, uses its mSize field as the
            // count, and fetches each index with get_Item. The result is null, not an empty list,
            // when the manager, list or size is missing or the size is 0 or below. Callers
            // therefore treat "no enemies" as failure. Indexes that throw or return null are
            // skipped.
            try
            {
                var enemyManager = API.GetManagedSingleton("app.ropeway.EnemyManager");
                if (enemyManager == null)
                    return null;

                var activeEnemyListObj = enemyManager.GetField("<ActiveEnemyList>k__BackingField");
                if (activeEnemyListObj == null)
                    return null;

                var activeEnemyList = activeEnemyListObj as ManagedObject;
                if (activeEnemyList == null)
                    return null;

                var mSizeObj = activeEnemyList.GetField("mSize");
                if (mSizeObj == null)
                    return null;

                int mSize = Convert.ToInt32(mSizeObj);
                if (mSize <= 0)
                    return null;

                var enemies = new List<object>();
                for (int i = 0; i < mSize; i++)
                {
                    try
                    {
                        var enemy = activeEnemyList.Call("get_Item", i);
                        if (enemy != null)
                        {
                            enemies.Add(enemy);
                        }
                    }
                    catch
                    {
                    }
                }

                return enemies;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error getting active enemies - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Try to change enemy HitPoint.
        /// </summary>
        private bool TryAdjustEnemyHitPoint(ManagedObject hitPointObj, float currentHP, float targetHP)
        {
            // Returns false when the target is within 0.01 of the current HP, so "no change" never
            // counts as success. Otherwise the code tries, in order: resetHitPoint for targets of
            // 1 or below, then addDamage or recovery by the difference, then set_CurrentHitPoint
            // to the target. The first call that runs and returns without error wins.
            try
            {
                float diff = Math.Abs(targetHP - currentHP);
                if (diff < 0.01f)
                    return false;

                // The rounded target is raised to at least 1. For example, a target of 0.4 becomes
                // 1, so this method never sets an enemy to 0.
                int hitPointValue = (int)Math.Round(targetHP);
                if (hitPointValue < 1)
                    hitPointValue = 1;

                // Example: current 100 and target 1 give a difference of 99, so addDamage(99).
                // Current 10.3 and target 10 give 0.3, which rounds to 0 and is raised to 1.
                int diffAmount = (int)Math.Round(diff);
                if (diffAmount <= 0)
                    diffAmount = 1;

                var hitPointTypeDef = hitPointObj.GetTypeDefinition();

                // The reset counts only if get_CurrentHitPoint exists and reads back at or below
                // the target. Otherwise the code falls through to the damage path, so both calls
                // may apply.
                if (hitPointValue <= 1)
                {
                    if (hitPointTypeDef?.FindMethod("resetHitPoint") != null)
                    {
                        hitPointObj.Call("resetHitPoint", hitPointValue);
                        if (hitPointTypeDef.FindMethod("get_CurrentHitPoint") != null)
                        {
                            var currentHPObj = hitPointObj.Call("get_CurrentHitPoint");
                            if (currentHPObj != null && Convert.ToInt32(currentHPObj) <= hitPointValue)
                            {
                                return true;
                            }
                        }
                    }
                }

                // The direction comes from the float values, not the rounded ones.
                if (targetHP < currentHP)
                {
                    if (hitPointTypeDef?.FindMethod("addDamage") != null)
                    {
                        hitPointObj.Call("addDamage", diffAmount);
                        return true;
                    }
                }
                else
                {
                    if (hitPointTypeDef?.FindMethod("recovery") != null)
                    {
                        hitPointObj.Call("recovery", diffAmount);
                        return true;
                    }
                }

                // Last resort: writes the rounded, floored target directly when neither the damage
                // nor the recovery method exists.
                if (hitPointTypeDef?.FindMethod("set_CurrentHitPoint") != null)
                {
                    hitPointObj.Call("set_CurrentHitPoint", hitPointValue);
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Damage all active enemies.
        /// </summary>
        public bool DamageAllEnemies()
        {
            // Each enemy at or above one eighth of its default HP loses a quarter of its default,
            // or drops to 1 if it has no more than a quarter left. Example with default 1000
            // (quarter 250): 600 becomes 350, 200 becomes 1, and 100 (below 125) is skipped. The
            // result is true if any enemy changed; an error on one enemy skips only that enemy.
            try
            {
                var activeEnemyList = GetAllActiveEnemies();
                if (activeEnemyList == null)
                    return false;

                bool anyDamaged = false;

                foreach (var enemyObj in activeEnemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null)
                            continue;

                        var hitPointObj = enemy.GetField("<HitPoint>k__BackingField");
                        if (hitPointObj == null)
                            continue;

                        var hitPoint = hitPointObj as ManagedObject;
                        if (hitPoint == null)
                            continue;

                        var currentHPObj = hitPoint.Call("get_CurrentHitPoint");
                        var defaultHPObj = hitPoint.Call("get_DefaultHitPoint");
                        if (currentHPObj == null || defaultHPObj == null)
                            continue;

                        float currentHP = Convert.ToSingle(currentHPObj);
                        float defaultHP = Convert.ToSingle(defaultHPObj);
                        float oneQuarter = defaultHP * 0.25f;

                        // oneQuarter * 0.5 is one eighth of the default HP. Enemies below it are
                        // left alone, so they are not damaged again.
                        if (currentHP >= oneQuarter * 0.5f)
                        {
                            float targetHP;
                            if (currentHP <= oneQuarter)
                            {
                                targetHP = 1;
                            }
                            else
                            {
                                targetHP = currentHP - oneQuarter;
                            }

                            if (TryAdjustEnemyHitPoint(hitPoint, currentHP, targetHP))
                            {
                                anyDamaged = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return anyDamaged;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error damaging enemies - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Heal all active enemies.
        /// </summary>
        public bool HealAllEnemies()
        {
            // Each enemy at or below its default minus one eighth gains a quarter of its default,
            // capped at the default. Example with default 1000: 500 becomes 750, 850 becomes 1000
            // because 850 + 250 would exceed it, and 900 (above 875) is skipped. The result is
            // true if any enemy changed.
            try
            {
                var activeEnemyList = GetAllActiveEnemies();
                if (activeEnemyList == null)
                    return false;

                bool anyHealed = false;

                foreach (var enemyObj in activeEnemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null)
                            continue;

                        var hitPointObj = enemy.GetField("<HitPoint>k__BackingField");
                        if (hitPointObj == null)
                            continue;

                        var hitPoint = hitPointObj as ManagedObject;
                        if (hitPoint == null)
                            continue;

                        var currentHPObj = hitPoint.Call("get_CurrentHitPoint");
                        var defaultHPObj = hitPoint.Call("get_DefaultHitPoint");
                        if (currentHPObj == null || defaultHPObj == null)
                            continue;

                        float currentHP = Convert.ToSingle(currentHPObj);
                        float defaultHP = Convert.ToSingle(defaultHPObj);
                        float oneQuarter = defaultHP * 0.25f;

                        if (currentHP <= defaultHP - (oneQuarter * 0.5f))
                        {
                            float targetHP;
                            if (currentHP + oneQuarter > defaultHP)
                            {
                                targetHP = defaultHP;
                            }
                            else
                            {
                                targetHP = currentHP + oneQuarter;
                            }

                            if (TryAdjustEnemyHitPoint(hitPoint, currentHP, targetHP))
                            {
                                anyHealed = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                return anyHealed;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error healing enemies - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Set all active enemies to 1 HP.
        /// </summary>
        public bool SetAllEnemiesToOneHP()
        {
            // Sends every enemy above 1 HP to 1 through TryAdjustEnemyHitPoint, which will try
            // resetHitPoint first. The result is true if at least one enemy changed.
            try
            {
                var activeEnemyList = GetAllActiveEnemies();
                if (activeEnemyList == null)
                    return false;

                bool anyModified = false;

                foreach (var enemyObj in activeEnemyList)
                {
                    try
                    {
                        var enemy = enemyObj as ManagedObject;
                        if (enemy == null)
                            continue;

                        var hitPointObj = enemy.GetField("<HitPoint>k__BackingField");
                        if (hitPointObj == null)
                            continue;

                        var hitPoint = hitPointObj as ManagedObject;
                        if (hitPoint == null)
                            continue;

                        var currentHPObj = hitPoint.Call("get_CurrentHitPoint");
                        var defaultHPObj = hitPoint.Call("get_DefaultHitPoint");
                        if (currentHPObj == null || defaultHPObj == null)
                            continue;

                        float currentHP = Convert.ToSingle(currentHPObj);
                        float defaultHP = Convert.ToSingle(defaultHPObj);

                        // Enemies already at or below 1 are skipped, so they don't count toward
                        // the result.
                        if (currentHP <= 1f)
                        {
                            continue;
                        }

                        if (TryAdjustEnemyHitPoint(hitPoint, currentHP, 1f))
                        {
                            anyModified = true;
                        }
                    }
                    catch
                    {
                    }
                }

                return anyModified;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error setting enemies to 1 HP - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Restore every active enemy below its default HP to full.
        /// </summary>
        public bool FullHealAllEnemies()
        {
            try
            {
                var activeEnemyList = GetAllActiveEnemies();
                if (activeEnemyList == null)
                    return false;

                bool anyHealed = false;

                foreach (var enemyObj in activeEnemyList)
                {
                    try
                    {
                        // Any null along the cast and field chain skips the enemy without raising
                        // an error.
                        var hitPoint = (enemyObj as ManagedObject)?.GetField("<HitPoint>k__BackingField") as ManagedObject;
                        if (hitPoint == null)
                            continue;

                        var currentHPObj = hitPoint.Call("get_CurrentHitPoint");
                        var defaultHPObj = hitPoint.Call("get_DefaultHitPoint");
                        if (currentHPObj == null || defaultHPObj == null)
                            continue;

                        // An enemy already at its default HP is no change, so it doesn't count.
                        if (TryAdjustEnemyHitPoint(hitPoint, Convert.ToSingle(currentHPObj), Convert.ToSingle(defaultHPObj)))
                        {
                            anyHealed = true;
                        }
                    }
                    catch
                    {
                    }
                }

                return anyHealed;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error fully healing enemies - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Spawn one enemy of a kind (em0000, ...) through the EnemyManager at a random point 2 to 5
        /// metres from the player. Returns its GameObject, and where it was put, or null.
        /// </summary>
        public object? SpawnEnemy(string enemyName, out float x, out float y, out float z)
        {
            // The outputs are 0 until the position is known. A missing player transform or
            // position returns null with them still 0.
            x = y = z = 0f;
            try
            {
                var position = (GetPlayerTransform() as ManagedObject)?.Call("get_Position") as REFrameworkNET.ValueType;
                if (position == null)
                    return null;

                // A uniform angle over the full circle and a distance from 2 to just under 5,
                // applied on the X/Z plane. Y is the player's own. For example, angle 0 and
                // distance 3 put the enemy 3 along X with Z unchanged.
                double angle = _random.NextDouble() * 2 * Math.PI;
                float distance = 2f + (float)_random.NextDouble() * 3f;
                // get_Item 0, 1 and 2 read the x, y and z components of the position vector.
                x = Convert.ToSingle(position.Call("get_Item", 0)) + distance * (float)Math.Cos(angle);
                y = Convert.ToSingle(position.Call("get_Item", 1));
                z = Convert.ToSingle(position.Call("get_Item", 2)) + distance * (float)Math.Sin(angle);

                via.vec3 spawnPosition = REFrameworkNET.ValueType.New<via.vec3>();
                spawnPosition.x = x;
                spawnPosition.y = y;
                spawnPosition.z = z;
                // If EnemyManager is missing, the result is null, but the out values still hold
                // the computed point.
                var gameObject = API.GetManagedSingleton("app.ropeway.EnemyManager")?.Call("spawnEnemy", enemyName, spawnPosition);
                LogInfo($"GameState: Spawned {enemyName} at ({x:0.##}, {y:0.##}, {z:0.##}): {gameObject != null}");
                return gameObject;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error spawning enemy {enemyName} - {ex.Message}");
                return null;
            }
        }

        // ==================== ENEMY SIZE AND SPEED ====================

        public bool IsEnemySizeActive => _enemySizeTimer.Active;
        public bool IsEnemySpeedActive => _enemySpeedTimer.Active;

        /// <summary>
        /// Scale every active enemy by scaleFactor for durationMs, keeping each one's own scale to
        /// put back at the end. Refused while it runs or when no enemy is active.
        /// </summary>
        public bool StartEnemySize(float scaleFactor, long durationMs)
        {
            // Only one size effect at a time: a second start while the timer runs is refused with
            // no change.
            if (_enemySizeTimer.Active)
                return false;

            var activeEnemyList = GetAllActiveEnemies();
            if (activeEnemyList == null)
                return false;

            foreach (var enemyObj in activeEnemyList)
            {
                var gameObject = (enemyObj as ManagedObject)?.Call("get_GameObject") as ManagedObject;
                var transform = gameObject?.Call("get_Transform") as ManagedObject;
                if (transform?.Call("get_LocalScale") is not REFrameworkNET.ValueType scale)
                    continue;

                // Each axis of the current local scale is stored, keyed by transform. Those stored
                // values are what UpdateEnemySize writes back.
                var original = (Convert.ToSingle(scale.Call("get_Item", 0)), Convert.ToSingle(scale.Call("get_Item", 1)), Convert.ToSingle(scale.Call("get_Item", 2)));
                _enemyOriginalScales[transform] = original;
                // Every axis is multiplied by the same factor. For example, a scale of (1, 2, 1)
                // with factor 2 becomes (2, 4, 2).
                SetEnemyScale(transform, original.Item1 * scaleFactor, original.Item2 * scaleFactor, original.Item3 * scaleFactor);
            }

            // The count includes every entry still held. With none, the timer is not started and
            // false is returned.
            if (_enemyOriginalScales.Count == 0)
                return false;

            _enemySizeTimer.Start(durationMs);
            LogInfo($"GameState: Enemy size x{scaleFactor} for {durationMs}ms on {_enemyOriginalScales.Count} enemies");
            return true;
        }

        /// <summary>
        /// Multiply every active enemy's motion speed by speedFactor for durationMs, keeping each
        /// one's own speed to put back at the end. Refused while it runs or when no enemy is active.
        /// </summary>
        public bool StartEnemySpeed(float speedFactor, long durationMs)
        {
            // Same rule as StartEnemySize: refused while the speed timer runs.
            if (_enemySpeedTimer.Active)
                return false;

            var activeEnemyList = GetAllActiveEnemies();
            if (activeEnemyList == null)
                return false;

            foreach (var enemyObj in activeEnemyList)
            {
                // Enemies without a Motion backing field or a readable SecondaryPlaySpeed are
                // skipped and not restored later.
                var motion = (enemyObj as ManagedObject)?.GetField("<Motion>k__BackingField") as ManagedObject;
                var speedObj = motion?.Call("get_SecondaryPlaySpeed");
                if (motion == null || speedObj == null)
                    continue;

                float original = Convert.ToSingle(speedObj);
                _enemyOriginalSpeeds[motion] = original;
                // Example: an original speed of 1.0 with factor 0.5 gives 0.5. The stored 1.0 is
                // written back at the end.
                motion.Call("set_SecondaryPlaySpeed", original * speedFactor);
            }

            if (_enemyOriginalSpeeds.Count == 0)
                return false;

            _enemySpeedTimer.Start(durationMs);
            LogInfo($"GameState: Enemy speed x{speedFactor} for {durationMs}ms on {_enemyOriginalSpeeds.Count} enemies");
            return true;
        }

        /// <summary>
        /// Returns true while the effect runs. At the end the enemies get their own scale back; the
        /// request ids are left for OnUpdateMotion, which sends Stopped with them and clears them.
        /// </summary>
        public bool UpdateEnemySize(float deltaTime, bool isGameReady, out bool isPaused, out bool justResumed)
        {
            // Call once per frame. While the effect runs, nothing is restored. On the first call
            // after it ends, every stored scale is written back and the dictionary is emptied, so
            // StartEnemySize can fill it again.
            if (TickEnemyEffect(_enemySizeTimer, deltaTime, isGameReady, out isPaused, out justResumed))
                return true;

            foreach (var (transform, scale) in _enemyOriginalScales)
            {
                SetEnemyScale(transform, scale.X, scale.Y, scale.Z);
            }
            _enemyOriginalScales.Clear();
            LogInfo("GameState: Enemy size effect ended, sizes restored");
            return false;
        }

        /// <summary>
        /// Same as UpdateEnemySize, for the enemies' motion speed.
        /// </summary>
        public bool UpdateEnemySpeed(float deltaTime, bool isGameReady, out bool isPaused, out bool justResumed)
        {
            // When the effect ends, every stored speed is written back and the dictionary is
            // emptied, so StartEnemySpeed starts from an empty store.
            if (TickEnemyEffect(_enemySpeedTimer, deltaTime, isGameReady, out isPaused, out justResumed))
                return true;

            foreach (var (motion, speed) in _enemyOriginalSpeeds)
            {
                motion.Call("set_SecondaryPlaySpeed", speed);
            }
            _enemyOriginalSpeeds.Clear();
            LogInfo("GameState: Enemy speed effect ended, speeds restored");
            return false;
        }

        /// <summary>
        /// Ticks an enemy effect's timer. OnUpdateMotion sends Paused on every enemy frame that
        /// sets isPaused, so it is set only on the frame the pause begins. Returns false once the
        /// time has run out.
        /// </summary>
        private static bool TickEnemyEffect(EffectTimer timer, float deltaTime, bool isGameReady, out bool isPaused, out bool justResumed)
        {
            // Reading Paused before Tick lets the pause flag fire only on its first frame. For
            // example, two paused frames in a row give true and then false.
            var wasPaused = timer.Paused;
            var stillActive = timer.Tick(deltaTime, isGameReady, out isPaused, out justResumed);
            isPaused &= !wasPaused;
            return stillActive;
        }

        /// <summary>
        /// Builds a new via.vec3 for each call and sets the transform's LocalScale to it.
        /// </summary>
        private static void SetEnemyScale(ManagedObject transform, float x, float y, float z)
        {
            via.vec3 scale = REFrameworkNET.ValueType.New<via.vec3>();
            scale.x = x;
            scale.y = y;
            scale.z = z;
            transform.Call("set_LocalScale", scale);
        }

        /// <summary>
        /// The request id has two forms, an int and a string, each kept on the effect's own timer
        /// and set together through SetRequest.
        /// </summary>
        public int GetEnemySizeRequestId() => _enemySizeTimer.RequestId;

        public string? GetEnemySizeRequestID() => _enemySizeTimer.RequestID;

        public void SetEnemySizeRequestId(int requestId, string? requestID) => _enemySizeTimer.SetRequest(requestId, requestID);

        public int GetEnemySpeedRequestId() => _enemySpeedTimer.RequestId;

        public string? GetEnemySpeedRequestID() => _enemySpeedTimer.RequestID;

        public void SetEnemySpeedRequestId(int requestId, string? requestID) => _enemySpeedTimer.SetRequest(requestId, requestID);
    }
}
