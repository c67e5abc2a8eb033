/*
 * Tracks enemies spawned at a player's request in a static dictionary keyed by a generated id,
 * with a configurable cap kept within 1..25. TrackEnemy adds entries, and when the cap is reached
 * it first evicts the tracked enemy farthest from the player, or the oldest one if no positions
 * are known. CleanupDeadEnemies runs at most once every five seconds. It checks each entry through
 * probe-then-call invocations on the game's objects, marks dead entries, and on a later pass
 * destroys their GameObject and drops them. Enemies tracked under SuperTyrantEnemyName can instead
 * be force-killed at once when certain controller flags are set. All state is static and shared,
 * and most engine calls sit in try/catch so a failed lookup falls back to a default instead of
 * throwing.
 */
using REFrameworkNET;
using System;
using System.Collections.Generic;
using System.Linq;

using REValueType = REFrameworkNET.ValueType;

namespace RE2DotNet_CC
{
    // Tracking class for spawned enemies
    public class EnemySpawnManager
    {
        /// <summary>
        /// Keyed by the id generated in TrackEnemy. Each removal path (cleanup, eviction, ClearAll)
        /// also drops the same key from _lastStatusLogTime so the two dictionaries stay aligned.
        /// </summary>
        private static readonly Dictionary<string, SpawnedEnemy> _spawnedEnemies = new();
        /// <summary>
        /// Cap read by TrackEnemy, IsAtOrAboveLimit, CanSpawnMore and TryMakeRoomForSpawn.
        /// SetMaxSpawnedEnemies keeps it within 1..25.
        /// </summary>
        private static int _maxSpawnedEnemies = 20; // Default value
        /// <summary>
        /// While this is false, TryRegisterWithEnemyManager returns before touching the enemy
        /// manager. TryGetActiveEnemyList also returns null, so cleanup skips the active-list
        /// membership test for every entry.
        /// </summary>
        private static readonly bool UseEnemyManagerRegistration = false;
        /// <summary>
        /// Compared case-insensitively against SpawnedEnemy.Name in
        /// ShouldForceKillSpawnedSuperTyrant. Only entries tracked under this exact name go through
        /// the force-kill checks.
        /// </summary>
        private const string SuperTyrantEnemyName = "em6300";
        /// <summary>
        /// An entry younger than this is skipped by the force-kill checks. Cleanup passes are
        /// throttled to CleanupInterval, so the first check can come anywhere up to five seconds
        /// after spawning.
        /// </summary>
        private static readonly TimeSpan SpawnedTyrantDetectionGracePeriod = TimeSpan.FromSeconds(2);
        
        public static bool IsEnemyManagerRegistrationEnabled()
        {
            return UseEnemyManagerRegistration;
        }

        public static int GetMaxSpawnedEnemies()
        {
            return _maxSpawnedEnemies;
        }

        public static void SetMaxSpawnedEnemies(int maxEnemies)
        {
            // Example: 0 becomes 1, 30 becomes 25 and 12 stays 12. Lowering the cap evicts nothing
            // by itself; the count only falls as cleanup or a later TrackEnemy eviction removes
            // entries.
            _maxSpawnedEnemies = Math.Clamp(maxEnemies, 1, 25);
        }

        /// <summary>
        /// When all three spawn coordinates are given, they seed LastX/LastY/LastZ, so
        /// TryDespawnFarthestEnemy can rank this entry by distance instead of only by age.
        /// </summary>
        public static void TrackEnemy(
            string enemyName,
            object gameObject,
            string playerName,
            float inactiveDuration = 1.5f,
            float? spawnX = null,
            float? spawnY = null,
            float? spawnZ = null)
        {
            // Any exception before the dictionary write leaves the enemy untracked; the outer
            // catch logs it and returns normally.
            try
            {
                // Check if we're over the limit
                if (_spawnedEnemies.Count >= _maxSpawnedEnemies)
                {
                    // Try to make room by despawning the farthest enemy
                    if (!TryDespawnFarthestEnemy())
                    {
                        // Reached when eviction finds no entry to remove; the new enemy is then
                        // not added and the count is unchanged.
                        Logger.LogInfo($"EnemySpawnManager: Max enemies reached ({_maxSpawnedEnemies}), cannot track more");
                        return;
                    }
                }
                
                // Generate a unique ID using GameObject hash + timestamp + random
                string uniqueId = $"{gameObject.GetHashCode()}_{DateTime.Now.Ticks}_{new Random().Next(1000, 9999)}";
                // Stays null if the object is not a ManagedObject, the type database or
                // EnemyController type is not found, or getComponent throws. Cleanup treats a null
                // controller as unknown and only gives up on the entry 30 seconds after spawning.
                object? enemyController = null;
                
                // Try to get EnemyController from GameObject
                try
                {
                    if (gameObject is ManagedObject goObj)
                    {
                        var tdb = API.GetTDB();
                        if (tdb != null)
                        {
                            var enemyControllerType = tdb.FindType("app.ropeway.EnemyController");
                            if (enemyControllerType != null)
                            {
                                // getComponent is passed the type definition, and whatever it
                                // returns, including null, is stored as the controller.
                                enemyController = goObj.Call("getComponent", enemyControllerType);
                            }
                        }
                    }
                }
                catch
                {
                }

                // Try to register with EnemyManager
                TryRegisterWithEnemyManager(enemyController);

                // Mark spawned enemy as in-room so BehaviorTree can use target-finding actions.
                TryMarkEnemyInRoom(enemyController);

                // SpawnTime drives the cleanup windows (5 s skip, 30 s controller timeout) and the
                // oldest-first eviction fallback. DeadMarkedTime is left unset until cleanup first
                // judges the entry dead. Missing coordinates become 0 with HasLastPosition false,
                // so such an entry competes for eviction only by age.
                var spawnedEnemy = new SpawnedEnemy
                {
                    Id = uniqueId,
                    Name = enemyName,
                    GameObject = gameObject,
                    EnemyController = enemyController,
                    PlayerName = playerName,
                    SpawnTime = DateTime.Now,
                    LastSeen = DateTime.Now,
                    ActivationTime = DateTime.Now,
                    IsInactive = false, // Control enemies immediately, don't wait
                    LastX = spawnX ?? 0f,
                    LastY = spawnY ?? 0f,
                    LastZ = spawnZ ?? 0f,
                    HasLastPosition = (spawnX.HasValue && spawnY.HasValue && spawnZ.HasValue)
                };

                // The indexer would overwrite an entry with the same key. The id combines the hash
                // code, the tick count and a random value from 1000 to 9998, so two calls in the
                // same tick still usually differ.
                _spawnedEnemies[uniqueId] = spawnedEnemy;

                Logger.LogInfo($"EnemySpawnManager: Tracked enemy '{enemyName}' (ID: {uniqueId}) by {playerName}. Total: {_spawnedEnemies.Count}/{_maxSpawnedEnemies}");
            }
            catch (Exception ex)
            {
                Logger.LogError($"EnemySpawnManager: Error tracking enemy - {ex.Message}");
            }
        }

        /// <summary>
        /// Registration prefers the manager's registerController and falls back to appending to its
        /// active list. It then sets the update-request flag if that setter exists. It does nothing
        /// while UseEnemyManagerRegistration is false or no controller was found, and swallows any
        /// exception.
        /// </summary>
        private static void TryRegisterWithEnemyManager(object? enemyController)
        {
            if (!UseEnemyManagerRegistration)
            {
                return;
            }

            if (enemyController == null)
            {
                return;
            }

            try
            {
                var enemyManagerObj = API.GetManagedSingleton("app.ropeway.EnemyManager");
                if (enemyManagerObj == null)
                {
                    return;
                }

                var emType = enemyManagerObj.GetTypeDefinition();
                // FindMethod is checked before Call so that only methods the type defines are
                // invoked; the same probe-then-call pattern recurs throughout this class.
                var registerMethod = emType?.FindMethod("registerController");
                if (registerMethod != null)
                {
                    enemyManagerObj.Call("registerController", enemyController);
                }
                else
                {
                    TryAddEnemyToActiveList(enemyManagerObj, enemyController);
                }

                // Runs after either registration branch, so the manager is asked to refresh its
                // active enemies whichever path added the controller.
                var requestMethod = emType?.FindMethod("set_HasActiveEnemyUpdateRequest");
                if (requestMethod != null)
                {
                    enemyManagerObj.Call("set_HasActiveEnemyUpdateRequest", true);
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets IsSameArea and IsInSight to true where those setters exist, and skips null or
        /// non-ManagedObject controllers. Both calls share one try, so if the second setter throws,
        /// the first one has already taken effect.
        /// </summary>
        private static void TryMarkEnemyInRoom(object? enemyController)
        {
            if (enemyController is not ManagedObject controllerObj)
            {
                return;
            }

            try
            {
                var controllerType = controllerObj.GetTypeDefinition();
                var isSameAreaSet = controllerType?.FindMethod("set_IsSameArea");
                if (isSameAreaSet != null)
                {
                    controllerObj.Call("set_IsSameArea", true);
                }

                var isInSightSet = controllerType?.FindMethod("set_IsInSight");
                if (isInSightSet != null)
                {
                    controllerObj.Call("set_IsInSight", true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds the list through the compiler-generated backing field first, then through the
        /// getter. It adds the controller unless Contains reports it is already present, so
        /// repeated registration does not duplicate it. If the list type has no Contains, Add runs
        /// without that check.
        /// </summary>
        private static void TryAddEnemyToActiveList(ManagedObject enemyManagerObj, object enemyController)
        {
            try
            {
                ManagedObject? activeListObj = null;

                if (enemyManagerObj.GetField("<ActiveEnemyList>k__BackingField") is ManagedObject fieldList)
                {
                    activeListObj = fieldList;
                }

                if (activeListObj == null)
                {
                    var emType = enemyManagerObj.GetTypeDefinition();
                    var getActiveEnemyListMethod = emType?.FindMethod("get_ActiveEnemyList");
                    if (getActiveEnemyListMethod != null)
                    {
                        // Only tried when the backing field read did not yield a ManagedObject.
                        activeListObj = enemyManagerObj.Call("get_ActiveEnemyList", Array.Empty<object>()) as ManagedObject;
                    }
                }

                if (activeListObj == null)
                {
                    return;
                }

                var listType = activeListObj.GetTypeDefinition();
                var containsMethod = listType?.FindMethod("Contains");
                if (containsMethod != null)
                {
                    var containsObj = activeListObj.Call("Contains", enemyController);
                    // A null result from Contains falls through to Add, the same as a false
                    // result.
                    if (containsObj != null && Convert.ToBoolean(containsObj))
                    {
                        return;
                    }
                }

                var addMethod = listType?.FindMethod("Add");
                if (addMethod != null)
                {
                    activeListObj.Call("Add", enemyController);
                }
            }
            catch
            {
            }
        }

        public static void ProcessPendingActivations()
        {
        }

        private static void ActivateEnemyTargetFinding(SpawnedEnemy enemy)
        {
        }

        /// <summary>
        /// Builds one log line of controller state. Each getter is read in its own try, so a
        /// property that throws prints "?" while the rest still appear. A null or non-ManagedObject
        /// controller gets a short line instead.
        /// </summary>
        private static void LogEnemyStatus(string enemyName, string enemyId, object? enemyController, string context)
        {
            if (enemyController == null)
            {
                Logger.LogInfo($"EnemyStatus[{context}]: '{enemyName}' (ID: {enemyId}) - No EnemyController");
                return;
            }

            try
            {
                var controllerObj = enemyController as ManagedObject;
                if (controllerObj == null)
                {
                    Logger.LogInfo($"EnemyStatus[{context}]: '{enemyName}' (ID: {enemyId}) - EnemyController is not ManagedObject");
                    return;
                }

                var status = new System.Text.StringBuilder();
                status.Append($"EnemyStatus[{context}]: '{enemyName}' (ID: {enemyId}) - ");

                // Check ThinkEnable
                try
                {
                    var thinkEnable = controllerObj.Call("get_ThinkEnable");
                    status.Append($"ThinkEnable={thinkEnable}, ");
                }
                catch { status.Append("ThinkEnable=?, "); }

                // Check AttackEnable
                try
                {
                    var attackEnable = controllerObj.Call("get_AttackEnable");
                    status.Append($"AttackEnable={attackEnable}, ");
                }
                catch { status.Append("AttackEnable=?, "); }

                // Check HasAttackAuthority
                try
                {
                    var hasAttackAuth = controllerObj.Call("get_HasAttackAuthority");
                    status.Append($"HasAttackAuthority={hasAttackAuth}, ");
                }
                catch { status.Append("HasAttackAuthority=?, "); }

                // Check AddReactionEnable
                try
                {
                    var addReaction = controllerObj.Call("get_AddReactionEnable");
                    status.Append($"AddReactionEnable={addReaction}, ");
                }
                catch { status.Append("AddReactionEnable=?, "); }

                // Check IsSoundActive
                try
                {
                    var soundActive = controllerObj.Call("get_IsSoundActive");
                    status.Append($"IsSoundActive={soundActive}, ");
                }
                catch { status.Append("IsSoundActive=?, "); }

                // Check IsInSight
                try
                {
                    var inSight = controllerObj.Call("get_IsInSight");
                    status.Append($"IsInSight={inSight}, ");
                }
                catch { status.Append("IsInSight=?, "); }

                // Check IsSameArea
                try
                {
                    var sameArea = controllerObj.Call("get_IsSameArea");
                    status.Append($"IsSameArea={sameArea}, ");
                }
                catch { status.Append("IsSameArea=?, "); }

                // Check IsTargetFind
                try
                {
                    var targetFind = controllerObj.Call("get_IsTargetFind");
                    status.Append($"IsTargetFind={targetFind}, ");
                }
                catch { status.Append("IsTargetFind=?, "); }

                // Check IsTargetAttention
                try
                {
                    var targetAttention = controllerObj.Call("get_IsTargetAttention");
                    status.Append($"IsTargetAttention={targetAttention}, ");
                }
                catch { status.Append("IsTargetAttention=?, "); }

                // Check IsTargetLost
                try
                {
                    var targetLost = controllerObj.Call("get_IsTargetLost");
                    status.Append($"IsTargetLost={targetLost}, ");
                }
                catch { status.Append("IsTargetLost=?, "); }

                // Check TargetFindState
                try
                {
                    var findState = controllerObj.Call("get_TargetFindState");
                    status.Append($"TargetFindState={findState}, ");
                }
                catch { status.Append("TargetFindState=?, "); }

                // Check HitPoint
                try
                {
                    // HP and IsDead are read from the HitPoint object. If get_HitPoint returns
                    // null or a non-ManagedObject, nothing is appended for it and the line keeps
                    // the previous entry's trailing separator.
                    var hitPointObj = controllerObj.Call("get_HitPoint");
                    if (hitPointObj != null)
                    {
                        var hitPoint = hitPointObj as ManagedObject;
                        if (hitPoint != null)
                        {
                            try
                            {
                                var currentHp = hitPoint.Call("get_CurrentHitPoint");
                                status.Append($"HP={currentHp}, ");
                            }
                            catch { status.Append("HP=?, "); }

                            try
                            {
                                var isDead = hitPoint.Call("get_IsDead");
                                status.Append($"IsDead={isDead}");
                            }
                            catch { status.Append("IsDead=?"); }
                        }
                    }
                }
                catch { status.Append("HitPoint=?"); }

                // The status is emitted as a single line so the flags for one enemy stay together
                // in the log.
                Logger.LogInfo(status.ToString());
            }
            catch (Exception ex)
            {
                Logger.LogInfo($"EnemyStatus[{context}]: '{enemyName}' (ID: {enemyId}) - Error logging status: {ex.Message}");
            }
        }

        /// <summary>
        /// Each entry passes, in order, through the force-kill test, the 5-second spawn skip,
        /// GameObject validity, controller validity, active-list membership, HP and the 30-second
        /// no-controller timeout. A dead entry first gets a DeadMarkedTime and is despawned and
        /// dropped on a later pass at least 3 s after that mark. Because passes are 5 s apart,
        /// removal lands on the pass after marking.
        /// </summary>
        public static void CleanupDeadEnemies()
        {
            try
            {
                var now = DateTime.Now;
                
                // Throttle cleanup to run every few seconds instead of every frame
                if (now - _lastCleanupTime < CleanupInterval)
                    return;
                
                // The timestamp is set before the scan, so a pass that fails still counts toward
                // the interval.
                _lastCleanupTime = now;
                // Keys are collected and removed after the loop because changing a Dictionary
                // while enumerating it throws InvalidOperationException.
                var toRemove = new List<string>();

                // Fetched once per pass. A null result, which is what it returns while
                // registration is disabled or when the lookup fails, disables the membership test
                // for every entry.
                var activeList = TryGetActiveEnemyList();

                foreach (var pair in _spawnedEnemies)
                {
                    var enemy = pair.Value;
                    var isDead = false;

                    try
                    {
                        // This runs before the spawn skip and the death delay, so a qualifying
                        // entry is killed, despawned and dropped on the same pass.
                        if (ShouldForceKillSpawnedSuperTyrant(enemy, now, out var superTyrantReason))
                        {
                            Logger.LogInfo($"EnemySpawnManager: Force-killing spawned super tyrant '{enemy.Id}' ({superTyrantReason})");
                            TryForceKillEnemy(enemy);
                            toRemove.Add(pair.Key);
                            continue;
                        }

                        // Skip cleanup for first 5 seconds (give enemy time to spawn)
                        if (now - enemy.SpawnTime < TimeSpan.FromSeconds(5))
                        {
                            // Within the first 5 s an entry is never marked dead. LastSeen is
                            // refreshed so the entry reads as alive.
                            enemy.LastSeen = now;
                            continue;
                        }

                        // Check if GameObject is null or invalid
                        if (enemy.GameObject == null)
                        {
                            // GameObject is null, but wait a bit before marking dead
                            if (now - enemy.SpawnTime > TimeSpan.FromSeconds(5))
                            {
                                // A null GameObject older than 5 s counts as dead, although the
                                // controller checks below may still run on the same pass.
                                isDead = true;
                            }
                        }
                        else if (!IsGameObjectValid(enemy.GameObject))
                        {
                            // IsGameObjectValid returns true whenever it cannot check, so only an
                            // explicit false from get_Valid or get_IsValid marks the entry dead
                            // here.
                            isDead = true;
                        }
                        else
                        {
                            // Update LastSeen - enemy is still alive
                            enemy.LastSeen = now;
                        }

                        // Only check HP if we haven't determined it's dead yet
                        if (!isDead)
                        {
                            // Check if EnemyController is still managed
                            if (enemy.EnemyController is ManagedObject controllerObj)
                            {
                                // The controller checks are exclusive and run in order: invalid
                                // object, absence from the active list, then dead by HP. The first
                                // one that matches decides.
                                if (!IsManagedObjectValid(controllerObj))
                                {
                                    isDead = true;
                                }
                                else if (activeList != null && !ActiveListContains(activeList, controllerObj))
                                {
                                    // ActiveListContains answers true when it cannot query the
                                    // list, so only a definite false from Contains counts as
                                    // absence.
                                    isDead = true;
                                }
                                else if (IsEnemyDead(controllerObj))
                                {
                                    isDead = true;
                                }
                            }
                        }

                        // If EnemyController is null and enemy has been around long enough, mark as dead
                        if (enemy.EnemyController == null)
                        {
                            // Without a controller none of the checks above can fire, so age alone
                            // decides. For example, an entry spawned 31 s ago with no controller
                            // is marked dead even though its GameObject still reports valid.
                            if (now - enemy.SpawnTime > TimeSpan.FromSeconds(30)) // Give 30s for enemy to spawn
                            {
                                isDead = true;
                            }
                        }
                    }
                    catch
                    {
                        // If we can't check, be conservative - mark as dead if it's been around for a while
                        if (now - enemy.SpawnTime > TimeSpan.FromSeconds(30))
                        {
                            // When a check throws, the same 30-second rule applies; a younger
                            // entry is left alive for this pass.
                            isDead = true;
                        }
                    }

                    // If dead: wait 3 seconds before removing (give time for death animation to play)
                    if (isDead)
                    {
                        // The mark records the first detection and is never cleared here. An entry
                        // judged dead once and alive later keeps its old mark, so it is removed on
                        // the next pass that judges it dead again at least 3 s after that mark.
                        if (enemy.DeadMarkedTime == null)
                        {
                            // First time marking as dead: record the time
                            enemy.DeadMarkedTime = now;
                        }
                        else if (now - enemy.DeadMarkedTime.Value >= TimeSpan.FromSeconds(3))
                        {
                            // 3 seconds have passed since marked dead - safe to remove
                            TryDespawnEnemy(enemy);
                            // The destroy request comes first; the key is removed after the loop
                            // even if the destroy calls failed silently.
                            toRemove.Add(pair.Key);
                        }
                        // Otherwise: don't remove yet, enemy is in death animation, don't touch it
                    }
                }

                // Remove from tracking
                foreach (var id in toRemove)
                {
                    // Both dictionaries are updated together so _lastStatusLogTime holds no ids
                    // that are no longer tracked.
                    _spawnedEnemies.Remove(id);
                    _lastStatusLogTime.Remove(id);
                }

                if (toRemove.Count > 0)
                {
                    Logger.LogInfo($"EnemySpawnManager: Cleaned up {toRemove.Count} dead enemies. Remaining: {_spawnedEnemies.Count}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"EnemySpawnManager: Error cleaning up enemies - {ex.Message}");
            }
        }

        /// <summary>
        /// Takes the player position, falling back to the camera position, and picks the entry
        /// whose recorded position has the largest squared distance from it. Example: with the
        /// player at (0,0,0), A at (3,4,0) scores 25 and B at (10,0,0) scores 100, so B is evicted.
        /// With no reference position or no recorded positions, the entry with the earliest
        /// SpawnTime is evicted. It returns false when nothing is tracked.
        /// </summary>
        private static bool TryDespawnFarthestEnemy()
        {
            // Get player position
            float playerX, playerY, playerZ;
            bool hasPlayerPos = TryGetPlayerPosition(out playerX, out playerY, out playerZ);
            if (!hasPlayerPos)
            {
                // If both lookups fail, hasPlayerPos stays false and only the oldest-entry
                // fallback can choose.
                hasPlayerPos = TryGetCameraPosition(out playerX, out playerY, out playerZ);
            }

            string? farthestId = null;
            // Starting below zero lets an entry at distance 0, standing exactly on the reference
            // point, still be chosen.
            float maxDistanceSquared = -1f;
            // MaxValue ensures that any real spawn time is earlier, so the first entry seen always
            // sets the fallback.
            DateTime oldestSpawnTime = DateTime.MaxValue;
            string? oldestId = null;

            // Find the farthest enemy from player (squared distance to avoid expensive sqrt)
            foreach (var pair in _spawnedEnemies)
            {
                var enemy = pair.Value;
                
                // Track oldest enemy as fallback
                if (enemy.SpawnTime < oldestSpawnTime)
                {
                    oldestSpawnTime = enemy.SpawnTime;
                    oldestId = pair.Key;
                }

                // If we have player position and enemy has last known position, calculate distance
                if (hasPlayerPos && enemy.HasLastPosition)
                {
                    float dx = enemy.LastX - playerX;
                    float dy = enemy.LastY - playerY;
                    float dz = enemy.LastZ - playerZ;
                    float distanceSquared = dx * dx + dy * dy + dz * dz;

                    if (distanceSquared > maxDistanceSquared)
                    {
                        maxDistanceSquared = distanceSquared;
                        farthestId = pair.Key;
                    }
                }
            }

            // Use farthest if found, otherwise use oldest
            string? idToDespawn = farthestId ?? oldestId;

            // TryGetValue also covers the empty-dictionary case, where neither candidate id was
            // set.
            if (idToDespawn == null || !_spawnedEnemies.TryGetValue(idToDespawn, out var enemyToDespawn))
            {
                return false;
            }

            // Despawn the farthest/oldest enemy
            TryDespawnEnemy(enemyToDespawn);
            // Removal does not depend on the destroy succeeding, so a successful return always
            // lowers the count by one.
            _spawnedEnemies.Remove(idToDespawn);
            _lastStatusLogTime.Remove(idToDespawn);

            Logger.LogInfo($"EnemySpawnManager: Despawned farthest/oldest enemy '{enemyToDespawn.Name}' (ID: {idToDespawn}) to make room");
            return true;
        }

        /// <summary>
        /// Follows PlayerManager, current player, Transform and Position, then reads components 0,
        /// 1 and 2 through get_Item. Any null step or exception returns false with all outputs left
        /// at 0.
        /// </summary>
        private static bool TryGetPlayerPosition(out float x, out float y, out float z)
        {
            x = 0f;
            y = 0f;
            z = 0f;

            try
            {
                var playerManager = API.GetManagedSingleton("app.ropeway.PlayerManager");
                if (playerManager == null) return false;

                var currentPlayer = playerManager.Call("get_CurrentPlayer") as ManagedObject;
                if (currentPlayer == null) return false;

                var transformObj = currentPlayer.Call("get_Transform") as ManagedObject;
                if (transformObj == null) return false;

                // The position comes back as a value type (REValueType), not a ManagedObject,
                // hence the different cast.
                var position = transformObj.Call("get_Position") as REValueType;
                if (position == null) return false;

                var xObj = position.Call("get_Item", 0);
                var yObj = position.Call("get_Item", 1);
                var zObj = position.Call("get_Item", 2);

                if (xObj == null || yObj == null || zObj == null) return false;

                x = Convert.ToSingle(xObj);
                y = Convert.ToSingle(yObj);
                z = Convert.ToSingle(zObj);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same chain as the player lookup but starts at the camera manager, preferring
        /// the current camera and then the main camera.
        /// </summary>
        private static bool TryGetCameraPosition(out float x, out float y, out float z)
        {
            x = 0f;
            y = 0f;
            z = 0f;

            try
            {
                var cameraManager = API.GetManagedSingleton("app.ropeway.CameraManager");
                if (cameraManager == null) return false;

                // The ?? falls back only when get_CurrentCamera returns null. A non-null result
                // that is not a ManagedObject makes the cast fail and the method return false.
                var camera = (cameraManager.Call("get_CurrentCamera") ?? cameraManager.Call("get_MainCamera")) as ManagedObject;
                if (camera == null) return false;

                var transformObj = camera.Call("get_Transform") as ManagedObject;
                if (transformObj == null) return false;

                var position = transformObj.Call("get_Position") as REValueType;
                if (position == null) return false;

                var xObj = position.Call("get_Item", 0);
                var yObj = position.Call("get_Item", 1);
                var zObj = position.Call("get_Item", 2);

                if (xObj == null || yObj == null || zObj == null) return false;

                x = Convert.ToSingle(xObj);
                y = Convert.ToSingle(yObj);
                z = Convert.ToSingle(zObj);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Two independent steps, each in its own try: unregister the controller, then destroy the
        /// GameObject. A failure in the first does not stop the second. The tracking dictionaries
        /// are not touched here; callers remove the entry themselves.
        /// </summary>
        private static void TryDespawnEnemy(SpawnedEnemy enemy)
        {
            // Unregister from EnemyManager if possible
            try
            {
                var enemyManagerObj = API.GetManagedSingleton("app.ropeway.EnemyManager");
                var emType = enemyManagerObj?.GetTypeDefinition();
                if (enemyManagerObj != null && enemy.EnemyController != null)
                {
                    var unregisterMethod = emType?.FindMethod("unregisterController");
                    if (unregisterMethod != null)
                    {
                        enemyManagerObj.Call("unregisterController", enemy.EnemyController);
                    }
                }
            }
            catch { }

            // Attempt destroy via SDK API (GameObject destroy)
            try
            {
                // Destroy is skipped when validity reports false. An object whose validity cannot
                // be checked counts as valid, so destroy is still attempted.
                if (enemy.GameObject != null && IsGameObjectValid(enemy.GameObject))
                {
                    var gameObjectType = API.GetTDB()?.FindType("via.GameObject");
                    // Looks up the static destroy overload by its signature string and invokes it
                    // with a null target because it is static. If that overload is absent, the
                    // instance destroy method is tried instead.
                    var destroyStatic = gameObjectType?.FindMethod("destroy(via.GameObject)");
                    if (destroyStatic != null)
                    {
                        destroyStatic.Invoke(null, new object[] { enemy.GameObject });
                    }
                    else if (enemy.GameObject is ManagedObject goObj)
                    {
                        var destroyMethod = goObj.GetTypeDefinition()?.FindMethod("destroy");
                        if (destroyMethod != null)
                        {
                            goObj.Call("destroy");
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true and a reason for the log when the entry's name matches, it is past the
        /// grace period, it has a valid controller, and any checked flag is set. The flags are
        /// tested in order: EventControlMode on the controller, UntilEventEndsFlag and
        /// EffectKillRequest on Think, then IsCrazyCore and IsEmptyCore on the motion hub. The
        /// first match wins. A missing Think or motion hub ends the check with false, and reason
        /// stays empty whenever the result is false.
        /// </summary>
        private static bool ShouldForceKillSpawnedSuperTyrant(SpawnedEnemy enemy, DateTime now, out string reason)
        {
            reason = "";
            if (!string.Equals(enemy.Name, SuperTyrantEnemyName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Delay detection so normal spawn setup can settle first.
            if (now - enemy.SpawnTime < SpawnedTyrantDetectionGracePeriod)
            {
                return false;
            }

            // An entry without a valid controller is never force-killed here; it goes through the
            // normal cleanup checks instead.
            if (enemy.EnemyController is not ManagedObject controllerObj || !IsManagedObjectValid(controllerObj))
            {
                return false;
            }

            try
            {
                // Condition A: existing EventControlMode flag on controller.
                if (TryReadBoolProperty(controllerObj, "get_EventControlMode", out var eventControlMode) && eventControlMode)
                {
                    reason = "EnemyController.EventControlMode";
                    return true;
                }

                // Condition B: active event flags in em6300 Think.
                var thinkObj = controllerObj.Call("get_Think") as ManagedObject;
                if (thinkObj == null || !IsManagedObjectValid(thinkObj))
                {
                    return false;
                }

                if (TryReadBoolProperty(thinkObj, "get_UntilEventEndsFlag", out var untilEventEndsFlag) && untilEventEndsFlag)
                {
                    reason = "Em6300Think.UntilEventEndsFlag";
                    return true;
                }

                if (TryReadBoolProperty(thinkObj, "get_EffectKillRequest", out var effectKillRequest) && effectKillRequest)
                {
                    reason = "Em6300Think.EffectKillRequest";
                    return true;
                }

                // Condition C: Accessor_Em6300 core flags.
                var motionFsmHubObj = thinkObj.Call("get_MotionFsmHub") as ManagedObject;
                if (motionFsmHubObj == null || !IsManagedObjectValid(motionFsmHubObj))
                {
                    return false;
                }

                if (TryReadBoolProperty(motionFsmHubObj, "get_IsCrazyCore", out var isCrazyCore) && isCrazyCore)
                {
                    reason = "Accessor_Em6300.IsCrazyCore";
                    return true;
                }

                if (TryReadBoolProperty(motionFsmHubObj, "get_IsEmptyCore", out var isEmptyCore) && isEmptyCore)
                {
                    reason = "Accessor_Em6300.IsEmptyCore";
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Sets the HitPoint to 0 and calls dead on it, then calls applyDead and eliminate on the
        /// controller where those methods exist. The two HitPoint calls have separate tries so the
        /// second still runs if the first throws.
        /// </summary>
        private static void TryForceKillEnemy(SpawnedEnemy enemy)
        {
            if (enemy.EnemyController is ManagedObject controllerObj && IsManagedObjectValid(controllerObj))
            {
                try
                {
                    var hitPointObj = controllerObj.Call("get_HitPoint") as ManagedObject;
                    if (hitPointObj != null && IsManagedObjectValid(hitPointObj))
                    {
                        try { hitPointObj.Call("set_CurrentHitPoint", 0); } catch { }
                        try { hitPointObj.Call("dead"); } catch { }
                    }

                    var controllerType = controllerObj.GetTypeDefinition();
                    var applyDeadMethod = controllerType?.FindMethod("applyDead");
                    if (applyDeadMethod != null)
                    {
                        controllerObj.Call("applyDead");
                    }

                    var eliminateMethod = controllerType?.FindMethod("eliminate");
                    if (eliminateMethod != null)
                    {
                        controllerObj.Call("eliminate");
                    }
                }
                catch
                {
                }
            }

            // Runs whether or not the kill calls succeeded or a usable controller existed, so the
            // GameObject destroy is always attempted.
            TryDespawnEnemy(enemy);
        }

        /// <summary>
        /// Returns true only when the getter exists and yields a non-null value that converts to
        /// bool, which is then placed in value. False means the value is unknown; callers act only
        /// when both the return and the value are true.
        /// </summary>
        private static bool TryReadBoolProperty(ManagedObject obj, string methodName, out bool value)
        {
            value = false;
            try
            {
                var method = obj.GetTypeDefinition()?.FindMethod(methodName);
                if (method == null)
                {
                    return false;
                }

                var resultObj = obj.Call(methodName);
                if (resultObj == null)
                {
                    return false;
                }

                value = Convert.ToBoolean(resultObj);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Iterates over a ToList copy of the values and requests a despawn for each one. The
        /// entries stay in the dictionary; removal comes from cleanup or ClearAll.
        /// </summary>
        public static void TryRequestDestroyAllTracked()
        {
            try
            {
                foreach (var spawnedEnemy in _spawnedEnemies.Values.ToList())
                {
                    TryDespawnEnemy(spawnedEnemy);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses the name as a KindID member, ignoring case; on failure kindId is 0. Enum.TryParse
        /// also accepts numeric strings, even when no named member has that value.
        /// </summary>
        private static bool TryParseEnemyKindId(string enemyName, out app.ropeway.EnemyDefine.KindID kindId)
        {
            if (Enum.TryParse(enemyName, true, out app.ropeway.EnemyDefine.KindID parsedKindId))
            {
                kindId = parsedKindId;
                return true;
            }

            kindId = 0;
            return false;
        }

        /// <summary>
        /// Tries get_Valid, then get_IsValid, and returns true when the object is not a
        /// ManagedObject, neither getter exists, both return null, or a call throws. A false result
        /// therefore means the engine explicitly reported the object invalid.
        /// </summary>
        private static bool IsGameObjectValid(object gameObject)
        {
            if (gameObject is not ManagedObject managedObj)
            {
                return true; // Can't check, assume valid
            }

            try
            {
                var objType = managedObj.GetTypeDefinition();
                var validMethod = objType?.FindMethod("get_Valid");
                if (validMethod != null)
                {
                    var validObj = managedObj.Call("get_Valid");
                    if (validObj != null)
                    {
                        return Convert.ToBoolean(validObj);
                    }
                }

                var isValidMethod = objType?.FindMethod("get_IsValid");
                if (isValidMethod != null)
                {
                    var isValidObj = managedObj.Call("get_IsValid");
                    if (isValidObj != null)
                    {
                        return Convert.ToBoolean(isValidObj);
                    }
                }
            }
            catch
            {
            }

            return true; // Can't check, assume valid
        }

        /// <summary>
        /// Dead when get_IsDead returns true, otherwise when the current HP is 0 or less. For
        /// example, IsDead false with HP 0 is dead, and HP 12.5 is alive. A missing HitPoint,
        /// missing getters or an exception all count as alive.
        /// </summary>
        private static bool IsEnemyDead(object enemyController)
        {
            if (enemyController is not ManagedObject controllerObj)
            {
                return false;
            }

            try
            {
                var hitPointObj = controllerObj.Call("get_HitPoint");
                if (hitPointObj == null) return false;

                var hitPoint = hitPointObj as ManagedObject;
                if (hitPoint == null) return false;

                var hitPointType = hitPoint.GetTypeDefinition();

                var isDeadMethod = hitPointType?.FindMethod("get_IsDead");
                if (isDeadMethod != null)
                {
                    var isDeadObj = hitPoint.Call("get_IsDead");
                    if (isDeadObj != null && Convert.ToBoolean(isDeadObj))
                    {
                        return true;
                    }
                }

                var hpMethod = hitPointType?.FindMethod("get_CurrentHitPoint");
                if (hpMethod != null)
                {
                    var hpObj = hitPoint.Call("get_CurrentHitPoint");
                    if (hpObj != null && Convert.ToSingle(hpObj) <= 0f)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns null while registration is disabled. Otherwise it tries the backing field and
        /// then the getter, in the same order as TryAddEnemyToActiveList.
        /// </summary>
        private static ManagedObject? TryGetActiveEnemyList()
        {
            if (!UseEnemyManagerRegistration)
            {
                return null;
            }

            try
            {
                var enemyManager = API.GetManagedSingleton("app.ropeway.EnemyManager");
                if (enemyManager == null)
                {
                    return null;
                }

                if (enemyManager.GetField("<ActiveEnemyList>k__BackingField") is ManagedObject fieldList)
                {
                    return fieldList;
                }

                var getActiveEnemyListMethod = enemyManager.GetTypeDefinition()?.FindMethod("get_ActiveEnemyList");
                if (getActiveEnemyListMethod != null)
                {
                    return enemyManager.Call("get_ActiveEnemyList") as ManagedObject;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Answers false only when Contains exists and returns a value that converts to false.
        /// Every unknown case counts as present, so a list that cannot be queried never causes a
        /// removal.
        /// </summary>
        private static bool ActiveListContains(ManagedObject activeList, ManagedObject enemyController)
        {
            try
            {
                var containsMethod = activeList.GetTypeDefinition()?.FindMethod("Contains");
                if (containsMethod != null)
                {
                    var containsObj = activeList.Call("Contains", enemyController);
                    if (containsObj != null)
                    {
                        return Convert.ToBoolean(containsObj);
                    }
                }
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// Same get_Valid then get_IsValid probing as IsGameObjectValid, for objects already typed
        /// as ManagedObject. It defaults to valid when nothing can be checked.
        /// </summary>
        private static bool IsManagedObjectValid(ManagedObject managedObj)
        {
            try
            {
                var objType = managedObj.GetTypeDefinition();
                var validMethod = objType?.FindMethod("get_Valid");
                if (validMethod != null)
                {
                    var validObj = managedObj.Call("get_Valid");
                    if (validObj != null)
                    {
                        return Convert.ToBoolean(validObj);
                    }
                }

                var isValidMethod = objType?.FindMethod("get_IsValid");
                if (isValidMethod != null)
                {
                    var isValidObj = managedObj.Call("get_IsValid");
                    if (isValidObj != null)
                    {
                        return Convert.ToBoolean(isValidObj);
                    }
                }
            }
            catch
            {
            }

            return true;
        }

        // Cleanup throttling
        private static DateTime _lastCleanupTime = DateTime.MinValue;
        /// <summary>
        /// With the 3 s death delay, a dead entry is removed on the pass after it was marked, about
        /// 5 s after detection. _lastCleanupTime starts at MinValue, so the first call always
        /// scans.
        /// </summary>
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromSeconds(5); // Check every 5 seconds

        // Status logging throttling
        private static readonly Dictionary<string, DateTime> _lastStatusLogTime = new();
        private static readonly TimeSpan StatusLogInterval = TimeSpan.FromSeconds(3); // Log status every 3 seconds

        // Public accessor methods for diagnostic manager
        public static IEnumerable<SpawnedEnemy> GetTrackedEnemies()
        {
            // Returns the dictionary's live Values view rather than a copy. A cleanup or eviction
            // that runs while a caller is enumerating it invalidates the enumeration.
            return _spawnedEnemies.Values;
        }

        public static int GetSpawnedEnemyCount()
        {
            return _spawnedEnemies.Count;
        }

        // Check whether the tracked count has reached the limit
        public static bool IsAtOrAboveLimit()
        {
            // The exact complement of CanSpawnMore for the same count and cap.
            return _spawnedEnemies.Count >= _maxSpawnedEnemies;
        }

        // Check if we can spawn more enemies
        public static bool CanSpawnMore()
        {
            return _spawnedEnemies.Count < _maxSpawnedEnemies;
        }

        // Try to make room for a new enemy
        public static bool TryMakeRoomForSpawn()
        {
            // Clean up dead enemies first
            CleanupDeadEnemies();

            // If still at limit, despawn farthest
            if (_spawnedEnemies.Count >= _maxSpawnedEnemies)
            {
                // The cleanup above may have skipped its scan because of the throttle, in which
                // case eviction alone frees the slot.
                return TryDespawnFarthestEnemy();
            }

            // True also when the count was already below the cap and nothing was removed.
            return true;
        }

        // Public method to trigger cleanup (can be called externally)
        public static void TickCleanup()
        {
            // Subject to the same CleanupInterval throttle, so calling this every frame still
            // scans at most once every 5 s.
            CleanupDeadEnemies();
        }

        public static void ClearAll()
        {
            var count = _spawnedEnemies.Count;
            // Only forgets the entries. Unlike TryRequestDestroyAllTracked, it requests no despawn
            // of their GameObjects.
            _spawnedEnemies.Clear();
            _lastStatusLogTime.Clear();
            Logger.LogInfo($"EnemySpawnManager: Cleared all {count} tracked enemies");
        }
    }
}
