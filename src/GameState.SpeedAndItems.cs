/*
 * Drives a timed change to the player's animation play speed and provides helpers for adding
 * healing and ammo items to the inventory. Once per frame UpdateSpeed counts the shared
 * _speedTimer down and calls ApplySpeed, which writes the target speed (or 1.0 during reloads and
 * motion-pause nodes) into the motion object's SecondaryPlaySpeed. On expiry or StopSpeed,
 * RestoreSpeed writes the saved _originalSpeed back. UpdateMotionState sets _motionPauseActive
 * from the motion-tree node names collected by TryGetMotionNodes and TryReadMotionNodes, and
 * ApplySpeed reads that flag. The inventory methods reach the slots through GetInventory, and
 * FindEmptySlot picks the target slot for AddHealingItem and AddAmmoItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using REFrameworkNET;
using REFrameworkNET.Attributes;

namespace RE2DotNet_CC
{
    public partial class GameState
    {
        // Continuous speed update, called once per frame
        public bool UpdateSpeed(float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed)
        {
            // Both out flags must be assigned on every return path, so they start false here; only
            // the not-ready branch and the resume branch set them.
            wasPaused = false;
            justResumed = false;

            // Check if speed is actually active
            if (!_speedActive)
            {
                // Ensure we're not in an inconsistent state
                if (_originalSpeed != null || _speedTimer > 0.0f || _speedRequestId > 0)
                {
                    // The effect is inactive but state is left over. Expiry below keeps the
                    // request ids, so the first call after an expiry lands here and wipes them. A
                    // caller therefore has to read them through
                    // GetSpeedRequestId/GetSpeedRequestID before calling again. A timer of -1 is
                    // the idle marker used throughout.
                    LogInfo("GameState: Clearing stale speed state");
                    _originalSpeed = null;
                    _speedTimer = -1.0f;
                    _speedRequestId = 0;
                    _speedRequestID = null;
                    _speedWasPaused = false;
                }
                return false; // Not active
            }

            // Validate we have original speed
            if (_originalSpeed == null)
            {
                // An active effect without a saved original speed has nothing to restore later, so
                // it is dropped without touching the player's motion.
                LogInfo("GameState: Speed active but missing original speed, clearing state");
                _speedTimer = -1.0f;
                _speedActive = false;
                _speedRequestId = 0;
                _speedRequestID = null;
                _speedWasPaused = false;
                return false;
            }

            // While the game is not ready the timer is frozen, so that time does not count against
            // the duration. For example, 10 s left stays 10 s however long the pause lasts.
            if (!isGameReady)
            {
                // Pause speed change but don't reset timer
                wasPaused = true;
                // The flag makes the pause log, and later the justResumed signal, fire once per
                // pause rather than on every frame.
                if (!_speedWasPaused)
                {
                    _speedWasPaused = true;
                    LogInfo("GameState: Speed paused (game not ready)");
                }

                // Reapply modified speed value
                ApplySpeed();
                // The modified speed is still written while paused, so the effect stays in force;
                // true tells the caller the effect is not over.
                return true; // Still active, just paused
            }

            // Resume if was paused
            if (_speedWasPaused)
            {
                // justResumed is true only on the first ready frame after a pause, because the
                // flag is cleared in the same step.
                justResumed = true;
                _speedWasPaused = false;
                LogInfo("GameState: Speed resumed");
            }

            // Update timer
            _speedTimer -= deltaTime;

            // Apply speed
            ApplySpeed();

            // Check if expired
            if (_speedTimer <= 0.0f)
            {
                // ApplySpeed already ran for this frame, so the final frame still writes the
                // modified speed before it is undone here. For example, 0.01 s left with deltaTime
                // 0.016 gives -0.006, which counts as expired.
                LogInfo($"GameState: Speed effect expired, restoring speed to {_originalSpeed.Value}");
                // RestoreSpeed returns early when _originalSpeed is null, so it must run before
                // that field is cleared on the next line.
                RestoreSpeed();
                _originalSpeed = null;
                _speedTimer = -1.0f;
                _speedActive = false;
                // The request ids stay: the caller sends Stopped with them, then clears them.
                _speedWasPaused = false;
                // False here lets the caller tell expiry apart from the true "still active"
                // result; the timer goes back to the -1 idle marker.
                return false; // Expired
            }

            return true; // Still active
        }

        // Stop speed effect immediately (used when effect is removed)
        public void StopSpeed()
        {
            // Does nothing unless an effect is running with a saved speed, so a second call, or a
            // call with no effect running, changes nothing.
            if (!_speedActive || _originalSpeed == null)
            {
                return;
            }

            // Restore comes first for the same reason as on expiry. Unlike expiry, this path also
            // clears both request ids at once.
            RestoreSpeed();
            _originalSpeed = null;
            _speedTimer = -1.0f;
            _speedActive = false;
            _speedRequestId = 0;
            _speedRequestID = null;
            _speedWasPaused = false;
        }

        /// <summary>
        /// Writes this frame's speed to SecondaryPlaySpeed on the motion object, reached via
        /// PlayerManager, then the current player condition, then its Motion backing field. Any
        /// missing link returns without writing. Any exception is logged rather than thrown, so the
        /// per-frame caller keeps running.
        /// </summary>
        private void ApplySpeed()
        {
            if (!_speedActive || _originalSpeed == null)
            {
                return;
            }

            try
            {
                var playerManager = API.GetManagedSingleton("app.ropeway.PlayerManager");
                if (playerManager == null)
                {
                    return;
                }

                var playerCondition = playerManager.Call("get_CurrentPlayerCondition");
                if (playerCondition == null)
                {
                    return;
                }

                var playerConditionObj = playerCondition as ManagedObject;
                if (playerConditionObj == null)
                {
                    return;
                }

                var motionObj = playerConditionObj.GetField("<Motion>k__BackingField");
                if (motionObj == null)
                {
                    return;
                }

                var motionObjManaged = motionObj as ManagedObject;
                if (motionObjManaged == null)
                {
                    return;
                }

                // Check if player is reloading - if so, temporarily set speed to 1.0
                bool isReloading = false;
                // Reload detection prefers the condition's get_IsReload. A null result leaves
                // isReloading false with no fallback. Only an exception from the call or its
                // conversion switches to scanning motion node names.
                try
                {
                    var isReload = playerConditionObj.Call("get_IsReload");
                    if (isReload != null)
                    {
                        isReloading = Convert.ToBoolean(isReload);
                    }
                }
                catch (Exception)
                {
                    // Fallback: check node names if get_IsReload doesn't exist
                    try
                    {
                        // Get motion FSM from GameObject
                        var gameObject = motionObjManaged.Call("get_GameObject");
                        if (gameObject != null)
                        {
                            var gameObjectObj = gameObject as ManagedObject;
                            if (gameObjectObj != null)
                            {
                                // Fallback: take the MotionFsm2 component from the motion's
                                // GameObject and inspect each tree's current node name.
                                var td = API.GetTDB();
                                var motionFsmType = td?.FindType("via.motion.MotionFsm2");
                                if (motionFsmType != null)
                                {
                                    var motionFsmObj = gameObjectObj.Call("getComponent", motionFsmType);
                                    if (motionFsmObj != null)
                                    {
                                        var motionFsmObjManaged = motionFsmObj as ManagedObject;
                                        if (motionFsmObjManaged != null)
                                        {
                                            var treeCount = motionFsmObjManaged.Call("getTreeCount");
                                            if (treeCount != null)
                                            {
                                                uint trees = Convert.ToUInt32(treeCount);
                                                // The loop condition and the break both stop at the
                                                // first tree whose node name contains "reload" in
                                                // any letter case.
                                                for (uint i = 0; i < trees && !isReloading; i++)
                                                {
                                                    var nodeName = motionFsmObjManaged.Call("getCurrentNodeName", i);
                                                    if (nodeName != null)
                                                    {
                                                        string nodeNameStr = nodeName.ToString() ?? "";
                                                        // Check if node name contains "reload" (case insensitive)
                                                        if (nodeNameStr.IndexOf("reload", StringComparison.OrdinalIgnoreCase) >= 0)
                                                        {
                                                            isReloading = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // If we can't check, assume not reloading
                    }
                }

                // Reloads and motion-pause nodes force normal speed 1.0; otherwise the target
                // applies. For example, with _targetSpeed 0.5 the player moves at half speed, goes
                // to 1.0 during a reload, and drops back to 0.5 once it ends, because the value is
                // recomputed on every call.
                float speedToApply = (isReloading || _motionPauseActive) ? 1.0f : _targetSpeed;
                
                // _wasReloading only tracks edges, so the start and end of a reload are each
                // logged once; it has no effect on the speed chosen.
                if (isReloading && !_wasReloading)
                {
                    LogInfo("GameState: Player is reloading, temporarily restoring speed to 1.0");
                    _wasReloading = true;
                }
                else if (!isReloading && _wasReloading)
                {
                    LogInfo("GameState: Reload completed, restoring speed effect");
                    _wasReloading = false;
                }

                // Only modify secondary speed for animations
                motionObjManaged.Call("set_SecondaryPlaySpeed", speedToApply);
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error applying speed - {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true if any of several checks sees ladder or climbing state. First come boolean
        /// getters on the player condition, then MotionFsm2 node names from the condition's getter,
        /// then from the motion GameObject's component, and finally PlayerManager's get_IsJacked.
        /// The first true wins; every failure, including an exception, yields false.
        /// </summary>
        private bool IsPlayerOnLadder()
        {
            try
            {
                var playerManager = API.GetManagedSingleton("app.ropeway.PlayerManager");
                if (playerManager == null)
                {
                    return false;
                }

                var playerCondition = playerManager.Call("get_CurrentPlayerCondition");
                if (playerCondition == null)
                {
                    return false;
                }

                var playerConditionObj = playerCondition as ManagedObject;
                if (playerConditionObj == null)
                {
                    return false;
                }

                var playerConditionType = playerConditionObj.GetTypeDefinition();
                if (playerConditionType != null)
                {
                    // Each name is looked up with FindMethod before calling, so a name the type
                    // does not define is skipped instead of throwing.
                    var ladderMethodNames = new[] { "get_IsLadder", "get_IsOnLadder", "get_IsLadderAction", "get_IsClimb" };
                    foreach (var methodName in ladderMethodNames)
                    {
                        var method = playerConditionType.FindMethod(methodName);
                        if (method != null)
                        {
                            var result = playerConditionObj.Call(methodName);
                            if (result != null && Convert.ToBoolean(result))
                            {
                                return true;
                            }
                        }
                    }

                    var motionFsm2Method = playerConditionType.FindMethod("get_MotionFsm2");
                    if (motionFsm2Method != null)
                    {
                        var motionFsm2 = playerConditionObj.Call("get_MotionFsm2") as ManagedObject;
                        if (motionFsm2 != null && MotionFsmHasLadder(motionFsm2))
                        {
                            return true;
                        }
                    }
                }

                var motionField = playerConditionObj.GetField("<Motion>k__BackingField");
                if (motionField != null)
                {
                    var motionFieldObj = motionField as ManagedObject;
                    if (motionFieldObj != null)
                    {
                        var gameObject = motionFieldObj.Call("get_GameObject");
                        if (gameObject != null)
                        {
                            var gameObjectObj = gameObject as ManagedObject;
                            if (gameObjectObj != null)
                            {
                                var td = API.GetTDB();
                                var motionFsmType = td?.FindType("via.motion.MotionFsm2");
                                if (motionFsmType != null)
                                {
                                    var motionFsmObj = gameObjectObj.Call("getComponent", motionFsmType) as ManagedObject;
                                    if (motionFsmObj != null && MotionFsmHasLadder(motionFsmObj))
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }

                // get_IsJacked is looked up on PlayerManager itself, not on the player condition,
                // and a true result from it also counts as positive.
                var playerManagerType = playerManager.GetTypeDefinition();
                if (playerManagerType?.FindMethod("get_IsJacked") != null)
                {
                    var result = playerManager.Call("get_IsJacked");
                    if (result != null && Convert.ToBoolean(result))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when any tree's current node name contains "ladder" or "climb", ignoring case. A
        /// null tree count, zero trees or an exception all give false.
        /// </summary>
        private bool MotionFsmHasLadder(ManagedObject motionFsmObj)
        {
            try
            {
                var treeCount = motionFsmObj.Call("getTreeCount");
                if (treeCount == null)
                {
                    return false;
                }

                uint trees = Convert.ToUInt32(treeCount);
                for (uint i = 0; i < trees; i++)
                {
                    var nodeName = motionFsmObj.Call("getCurrentNodeName", i);
                    if (nodeName == null)
                    {
                        continue;
                    }

                    // ToString on a node-name result is null-guarded, so a missing string becomes
                    // empty and simply fails both matches.
                    string nodeNameStr = nodeName.ToString() ?? "";
                    if (nodeNameStr.IndexOf("ladder", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        nodeNameStr.IndexOf("climb", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Recomputes _motionPauseActive, which ApplySpeed reads to force speed 1.0. When no node
        /// list can be read, an active override is cleared so a lost motion state does not keep the
        /// speed pinned at 1.0.
        /// </summary>
        private void UpdateMotionState()
        {
            if (!TryGetMotionNodes(out List<string> nodeNames, out string source))
            {
                if (_motionPauseActive)
                {
                    _motionPauseActive = false;
                    LogInfo("GameState: Motion override cleared (no motion state)");
                }
                return;
            }

            // Node names are joined into one signature so changes can be compared and logged once.
            // For example, Idle and Walk give "Idle | Walk", and an empty list gives "(none)".
            string signature = nodeNames.Count == 0 ? "(none)" : string.Join(" | ", nodeNames);
            // The last signature and source are stored only when logging is enabled, so otherwise
            // they stay stale; they serve only this log line.
            if (IsLoggingEnabled && (signature != _lastMotionNodeSignature || source != _lastMotionSource))
            {
                _lastMotionNodeSignature = signature;
                _lastMotionSource = source;

                string playerType = GetPlayerCharacterNameWithId(out string characterId);
                string idForLog = string.IsNullOrEmpty(characterId) ? "unknown" : characterId;
                LogInfo($"GameState: Motion state changed ({source}) for {playerType} ({idForLog}) -> {signature}");
            }

            bool shouldPause = false;
            string matchedNode = "";
            // The first node name found in MotionPauseNodes turns the override on; if none is
            // present, it is off.
            foreach (string nodeName in nodeNames)
            {
                if (MotionPauseNodes.Contains(nodeName))
                {
                    shouldPause = true;
                    matchedNode = nodeName;
                    break;
                }
            }

            // State and log change only on a transition, so a steady node set writes nothing frame
            // after frame.
            if (shouldPause != _motionPauseActive)
            {
                _motionPauseActive = shouldPause;
                if (shouldPause)
                {
                    LogInfo($"GameState: Motion override enabled for '{matchedNode}'");
                }
                else
                {
                    LogInfo("GameState: Motion override cleared");
                }
            }
        }

        /// <summary>
        /// Reads current node names from the cached _currentPlayerCondition rather than from
        /// PlayerManager. It tries the condition's get_MotionFsm2 first, then the MotionFsm2
        /// component on the Motion object's GameObject. source records which path worked. Returns
        /// false if neither path can be read or on any exception.
        /// </summary>
        private bool TryGetMotionNodes(out List<string> nodeNames, out string source)
        {
            // The outs are set up front so every return, including the catch, leaves an empty list
            // and an empty source.
            nodeNames = new List<string>();
            source = "";

            try
            {
                // _currentPlayerCondition must be a ManagedObject; if it is null or anything else,
                // there is nothing to read.
                if (_currentPlayerCondition is not ManagedObject playerCondition)
                {
                    return false;
                }

                var playerConditionType = playerCondition.GetTypeDefinition();
                if (playerConditionType?.FindMethod("get_MotionFsm2") != null)
                {
                    var motionFsm = playerCondition.Call("get_MotionFsm2") as ManagedObject;
                    if (motionFsm != null && TryReadMotionNodes(motionFsm, nodeNames))
                    {
                        source = "PlayerCondition.MotionFsm2";
                        return true;
                    }
                }

                var motionField = playerCondition.GetField("<Motion>k__BackingField") as ManagedObject;
                if (motionField == null)
                {
                    return false;
                }

                var gameObject = motionField.Call("get_GameObject") as ManagedObject;
                if (gameObject == null)
                {
                    return false;
                }

                var td = API.GetTDB();
                var motionFsmType = td?.FindType("via.motion.MotionFsm2");
                if (motionFsmType == null)
                {
                    return false;
                }

                var motionFsmFromObject = gameObject.Call("getComponent", motionFsmType) as ManagedObject;
                if (motionFsmFromObject == null)
                {
                    return false;
                }

                // Success means the trees could be read, not that a name was found, so true can
                // come with an empty list.
                if (TryReadMotionNodes(motionFsmFromObject, nodeNames))
                {
                    source = "GameObject.MotionFsm2";
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Appends each tree's non-empty current node name to the caller's list and skips null or
        /// empty names. Returns true once the loop finishes, even with zero trees. Returns false if
        /// the tree count is null or a call throws.
        /// </summary>
        private bool TryReadMotionNodes(ManagedObject motionFsmObj, List<string> nodeNames)
        {
            try
            {
                var treeCount = motionFsmObj.Call("getTreeCount");
                if (treeCount == null)
                {
                    return false;
                }

                uint trees = Convert.ToUInt32(treeCount);
                for (uint i = 0; i < trees; i++)
                {
                    var nodeName = motionFsmObj.Call("getCurrentNodeName", i);
                    if (nodeName == null)
                    {
                        continue;
                    }

                    string nodeNameStr = nodeName.ToString() ?? "";
                    if (!string.IsNullOrEmpty(nodeNameStr))
                    {
                        nodeNames.Add(nodeNameStr);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the saved _originalSpeed back to SecondaryPlaySpeed through the same
        /// PlayerManager path that ApplySpeed uses. It clears no state itself; both callers reset
        /// the fields afterwards. If the player or motion object cannot be reached, nothing is
        /// written and only the callers' reset happens.
        /// </summary>
        private void RestoreSpeed()
        {
            if (_originalSpeed == null)
            {
                return;
            }

            try
            {
                var playerManager = API.GetManagedSingleton("app.ropeway.PlayerManager");
                if (playerManager == null)
                {
                    return;
                }

                var playerCondition = playerManager.Call("get_CurrentPlayerCondition");
                if (playerCondition == null)
                {
                    return;
                }

                var playerConditionObj = playerCondition as ManagedObject;
                if (playerConditionObj == null)
                {
                    return;
                }

                // Restore speed by setting it to original value
                var motionObj = playerConditionObj.GetField("<Motion>k__BackingField");
                if (motionObj != null)
                {
                    var motionObjManaged = motionObj as ManagedObject;
                    if (motionObjManaged != null)
                    {
                        motionObjManaged.Call("set_SecondaryPlaySpeed", _originalSpeed.Value);
                        LogInfo($"GameState: Speed restored to {_originalSpeed.Value}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error restoring speed - {ex.Message}");
            }
        }

        // Accessor methods for speed management fields
        public int GetSpeedRequestId()
        {
            return _speedRequestId;
        }

        public string GetSpeedRequestID()
        {
            return _speedRequestID;
        }

        public void SetSpeedRequestId(int requestId, string requestID)
        {
            // Both ids are stored as a pair, and the rest of this file clears them together to 0
            // and null. A positive int id counts as leftover state in UpdateSpeed.
            _speedRequestId = requestId;
            _speedRequestID = requestID;
        }

        /// <summary>
        /// Returns the player condition's Inventory backing field. It returns null if a step is
        /// missing, the field is not a ManagedObject, or an exception occurs, which is also logged.
        /// </summary>
        public ManagedObject GetInventory()
        {
            try
            {
                var playerManager = API.GetManagedSingleton("app.ropeway.PlayerManager");
                if (playerManager == null)
                {
                    return null;
                }

                var playerCondition = playerManager.Call("get_CurrentPlayerCondition");
                if (playerCondition == null)
                {
                    return null;
                }

                var playerConditionObj = playerCondition as ManagedObject;
                if (playerConditionObj == null)
                {
                    return null;
                }

                var inventory = playerConditionObj.GetField("<Inventory>k__BackingField");
                return inventory as ManagedObject;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error getting inventory - {ex.Message}");
                return null;
            }
        }

        // Helper functions for inventory management
        public int GetEquippedWeaponSlotIndex()
        {
            // -1 stands for no equipped weapon or any failure along inventory, MainSlot and Index.
            // HasWeaponEquipped therefore treats slot 0 as equipped and only negative results as
            // none.
            try
            {
                var inventory = GetInventory();
                if (inventory == null)
                {
                    return -1;
                }

                var mainSlot = inventory.Call("get_MainSlot");
                if (mainSlot == null)
                {
                    return -1;
                }

                var mainSlotObj = mainSlot as ManagedObject;
                if (mainSlotObj == null)
                {
                    return -1;
                }

                var index = mainSlotObj.Call("get_Index");
                if (index == null)
                {
                    return -1;
                }

                // An index outside int range makes Convert throw, which the catch turns into -1.
                return Convert.ToInt32(index);
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error getting equipped weapon slot - {ex.Message}");
                return -1;
            }
        }

        public bool HasWeaponEquipped()
        {
            return GetEquippedWeaponSlotIndex() >= 0;
        }

        /// <summary>
        /// Returns the index of the first blank slot within _CurrentSlotSize, or -1. With
        /// requiresTwoSlots, the next slot must also be blank, so the last slot never qualifies.
        /// For example, with slots 3, 6 and 7 blank out of 8, the result is 3 normally but 6 with
        /// requiresTwoSlots.
        /// </summary>
        public int FindEmptySlot(bool requiresTwoSlots = false)
        {
            try
            {
                var inventory = GetInventory();
                if (inventory == null)
                {
                    return -1;
                }

                var slotSizeObj = inventory.GetField("_CurrentSlotSize");
                if (slotSizeObj == null)
                {
                    return -1;
                }

                // Only the first _CurrentSlotSize entries are searched, even if the slot storage
                // holds more.
                int slotSize = Convert.ToInt32(slotSizeObj);

                var slots = inventory.GetField("_Slots");
                if (slots == null)
                {
                    return -1;
                }

                // Try to get as array first (most efficient)
                var slotsArray = slots as System.Array;
                // When _Slots is not a plain array it is indexed through get_Item. An int index is
                // tried first, then an unsigned one if that returns null.
                if (slotsArray == null)
                {
                    // Fallback: try as ManagedObject and use get_Item
                    var slotsManaged = slots as ManagedObject;
                    if (slotsManaged == null)
                    {
                        return -1;
                    }
                    
                    for (int i = 0; i < slotSize; i++)
                    {
                        var slot = slotsManaged.Call("get_Item", i) ?? slotsManaged.Call("get_Item", (uint)i);
                        if (slot == null) continue;

                        var slotObj = slot as ManagedObject;
                        if (slotObj == null) continue;

                        var isBlank = slotObj.Call("get_IsBlank");
                        if (isBlank != null && Convert.ToBoolean(isBlank))
                        {
                            if (requiresTwoSlots)
                            {
                                // A two-slot item needs i+1 inside the current size; a blank last
                                // slot is skipped.
                                if (i + 1 >= slotSize) continue;

                                var nextSlot = slotsManaged.Call("get_Item", i + 1) ?? slotsManaged.Call("get_Item", (uint)(i + 1));
                                if (nextSlot == null) continue;

                                var nextSlotObj = nextSlot as ManagedObject;
                                if (nextSlotObj == null) continue;

                                var nextIsBlank = nextSlotObj.Call("get_IsBlank");
                                if (nextIsBlank == null || !Convert.ToBoolean(nextIsBlank))
                                {
                                    continue;
                                }
                            }

                            return i;
                        }
                    }
                    return -1;
                }

                // Use array directly (fast path)
                for (int i = 0; i < slotSize && i < slotsArray.Length; i++)
                {
                    // Here the bound also checks the array length, so a slot size larger than the
                    // array cannot index past its end.
                    var slot = slotsArray.GetValue(i);
                    if (slot == null) continue;

                    var slotObj = slot as ManagedObject;
                    if (slotObj == null) continue;

                    var isBlank = slotObj.Call("get_IsBlank");
                    if (isBlank != null && Convert.ToBoolean(isBlank))
                    {
                        if (requiresTwoSlots)
                        {
                            if (i + 1 >= slotSize || i + 1 >= slotsArray.Length) continue;

                            var nextSlot = slotsArray.GetValue(i + 1);
                            if (nextSlot == null) continue;

                            var nextSlotObj = nextSlot as ManagedObject;
                            if (nextSlotObj == null) continue;

                            var nextIsBlank = nextSlotObj.Call("get_IsBlank");
                            if (nextIsBlank == null || !Convert.ToBoolean(nextIsBlank))
                            {
                                continue; // Next slot is occupied
                            }
                        }

                        return i;
                    }
                }

                return -1; // No empty slot found
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error finding empty slot - {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Puts itemId into the first blank slot. Only the item id is written; the slot's count is
        /// not set here. Returns false when there is no inventory, no blank slot, or no slot
        /// returned by GetSlotAtIndex.
        /// </summary>
        public bool AddHealingItem(int itemId)
        {
            try
            {
                var inventory = GetInventory();
                if (inventory == null)
                {
                    return false;
                }

                // FindEmptySlot fetches the inventory again itself; the index it returns is then
                // resolved against the _Slots read here.
                int emptySlotIndex = FindEmptySlot(false);
                if (emptySlotIndex < 0)
                {
                    return false;
                }

                // Get slots
                var slots = inventory.GetField("_Slots");
                if (slots == null)
                {
                    return false;
                }

                var slot = GetSlotAtIndex(slots, emptySlotIndex);
                if (slot == null)
                {
                    return false;
                }

                slot.Call("set_ItemID", itemId);
                LogInfo($"GameState: Added healing item {itemId} to slot {emptySlotIndex}");
                return true;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error adding healing item - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Adds ammo by topping up the first stack of the same item with room for the whole amount,
        /// and otherwise by filling a new blank slot. Each write is confirmed by reading the values
        /// back.
        /// </summary>
        public bool AddAmmoItem(int itemId, int amount)
        {
            try
            {
                var inventory = GetInventory();
                if (inventory == null)
                {
                    return false;
                }

                var slotSizeObj = inventory.GetField("_CurrentSlotSize");
                if (slotSizeObj == null)
                {
                    return false;
                }

                int slotSize = Convert.ToInt32(slotSizeObj);

                var slots = inventory.GetField("_Slots");
                if (slots == null)
                {
                    return false;
                }

                // First, try to find an existing ammo stack with the same itemId
                for (int i = 0; i < slotSize; i++)
                {
                    var slot = GetSlotAtIndex(slots, i);
                    if (slot == null)
                    {
                        continue;
                    }

                    // While searching for a matching stack, blank slots and slots whose blank
                    // state cannot be read are skipped.
                    var isBlank = slot.Call("get_IsBlank");
                    if (isBlank == null || Convert.ToBoolean(isBlank))
                    {
                        continue;
                    }

                    var slotItemId = slot.Call("get_ItemID");
                    if (slotItemId == null || Convert.ToInt32(slotItemId) != itemId)
                    {
                        continue;
                    }

                    // Found matching ammo stack
                    var currentNumber = slot.Call("get_Number");
                    var maxNumber = slot.Call("get_MaxNumber");
                    if (currentNumber == null || maxNumber == null)
                    {
                        continue;
                    }

                    int currentAmount = Convert.ToInt32(currentNumber);
                    int maxAmount = Convert.ToInt32(maxNumber);

                    LogInfo($"GameState: Found existing ammo stack at slot {i}: {currentAmount}/{maxAmount}, trying to add {amount}");

                    // Check if we can fit all the ammo in this stack
                    if (maxAmount - currentAmount >= amount)
                    {
                        // A stack is used only if the whole amount fits; there is no partial fill.
                        // For example, 10/15 plus 5 becomes 15/15. 10/15 plus 6 skips this stack
                        // and keeps searching, ending in a new slot if no other stack fits.
                        slot.Call("set_Number", currentAmount + amount);
                        var newAmount = slot.Call("get_Number");
                        int newCount = newAmount != null ? Convert.ToInt32(newAmount) : -1;
                        LogInfo($"GameState: Added {amount} ammo to existing stack (now {newCount}/{maxAmount})");
                        
                        // The read-back must equal the computed total, otherwise the add is
                        // reported as failed.
                        if (newCount != currentAmount + amount)
                        {
                            LogError($"GameState: Failed to update ammo count! Expected {currentAmount + amount}, got {newCount}");
                            return false;
                        }
                        
                        return true;
                    }
                    else
                    {
                        LogInfo($"GameState: Existing stack at slot {i} is full ({currentAmount}/{maxAmount}), cannot add {amount}");
                    }
                }

                // No existing stack found or existing stack was full, create new slot
                int slotIndex = FindEmptySlot(false);
                // Reached when no matching stack exists or none had room. -1 from FindEmptySlot
                // means no blank slot was found or the inventory could not be read.
                if (slotIndex < 0)
                {
                    LogError($"GameState: No empty slot found for ammo item {itemId}");
                    return false;
                }

                var emptySlot = GetSlotAtIndex(slots, slotIndex);
                if (emptySlot == null)
                {
                    LogError($"GameState: Could not get slot at index {slotIndex}");
                    return false;
                }

                // Check if slot was blank before we set it
                var wasBlankBefore = emptySlot.Call("get_IsBlank");
                // The blank state before writing is read only for the log below.
                bool slotWasBlankBefore = wasBlankBefore != null && Convert.ToBoolean(wasBlankBefore);
                LogInfo($"GameState: Slot {slotIndex} isBlank before: {slotWasBlankBefore}");

                // The item id is written before the count, and both are then read back.
                emptySlot.Call("set_ItemID", itemId);
                emptySlot.Call("set_Number", amount);

                // Verify the slot was set correctly
                var verifyItemId = emptySlot.Call("get_ItemID");
                var verifyNumber = emptySlot.Call("get_Number");
                var verifyIsBlank = emptySlot.Call("get_IsBlank");
                
                int verifyItemIdValue = verifyItemId != null ? Convert.ToInt32(verifyItemId) : -1;
                int verifyNumberValue = verifyNumber != null ? Convert.ToInt32(verifyNumber) : -1;
                bool verifyIsBlankValue = verifyIsBlank != null && Convert.ToBoolean(verifyIsBlank);

                LogInfo($"GameState: Added new ammo item {itemId} with amount {amount} to slot {slotIndex}");
                LogInfo($"GameState: Verification - ItemID: {verifyItemIdValue} (expected {itemId}), Number: {verifyNumberValue} (expected {amount}), IsBlank: {verifyIsBlankValue}");
                
                // The blank flag read back is logged but plays no part in this check; only item id
                // and count decide success. On a mismatch false is returned, and whatever was
                // written stays in the slot.
                if (verifyItemIdValue != itemId || verifyNumberValue != amount)
                {
                    LogError($"GameState: Ammo item was not set correctly! Expected ItemID={itemId}, Number={amount}, but got ItemID={verifyItemIdValue}, Number={verifyNumberValue}");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error adding ammo item - {ex.Message}");
                return false;
            }
        }
    }
}
