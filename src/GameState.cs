/*
 * Caches the player and game-flow state for the mod and carries out the player-facing effects that
 * need scene lookups. Update runs once per tick in a fixed order: it refetches the PlayerManager
 * and MainFlowManager singletons, reads health through the hit point controller, decides
 * readiness, then updates the motion state. Readiness reads the alive flag and the player
 * condition that the health step leaves behind, so that order matters. Scene-root lookups probe
 * getters, fields and named folders by reflection on the type database, and walk folders a few
 * levels deep to collect GameObjects; accessory wearing uses these lookups. Costume swaps,
 * post-effect filters, and the weapon and ammo gating by character name read the singletons
 * directly, so they do not wait for Update.
 */
using REFrameworkNET;
using REFrameworkNET.Callbacks;
using REFrameworkNET.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RE2DotNet_CC
{
    public partial class GameState
    {
        // ==================== STATE ====================

        private object? _playerManager;
        /// <summary>
        /// Refetched every tick; while it is null, UpdateGameReady skips the main-state check and
        /// takes readiness from the alive flag alone.
        /// </summary>
        private object? _mainFlowManager;
        /// <summary>
        /// Set only by UpdatePlayerCondition. GetPlayerHeadGameObject reads the head joint from it,
        /// and UpdateGameReady reads the event flag from it.
        /// </summary>
        private object? _currentPlayerCondition;
        /// <summary>
        /// Backing-field value taken from the player condition. While it is non-null, UpdateHealth
        /// reuses it and does not look the condition up again.
        /// </summary>
        private object? _hitPointController;
        private float _currentHealth;
        private float _maxHealth;
        private bool _isPlayerAlive;
        private bool _isGameReady;
        /// <summary>
        /// One shared generator for the costume picks made in TryRandomizeCostume.
        /// </summary>
        private readonly Random _random = new();

        public bool IsGameReady => _isGameReady;
        public bool IsPlayerAlive => _isPlayerAlive;

        // Player health and status (heal, hurt, onehp, fullheal)
        public float CurrentHealth => _currentHealth;
        public float MaxHealth => _maxHealth;

        // Scene lookups and post-effect filters
        private readonly HashSet<string> _loggedFolderTypeSignatures = new();
        /// <summary>
        /// The scene type name and findFolder flag from the last failed root lookup. Repeated
        /// failures with the same signature stay silent.
        /// </summary>
        private string? _lastSceneRootLookupSignature;
        /// <summary>
        /// The filter names joined with "|" when they were last logged. The list is logged again
        /// only when that joined string changes.
        /// </summary>
        private string? _lastPostEffectListSignature;
        /// <summary>
        /// The filter parameter last applied. A later request that resolves to this same object
        /// returns true without applying it again.
        /// </summary>
        private object? _currentPostEffectParam;
        private string? _currentPostEffectName;

        /// <summary>The accessory ids the accessory effects put on, also used to find worn ones.</summary>
        private static readonly string[] KnownAccessoryIds =
        {
            "Ac0010", "Ac0011", "Ac0012", "Ac0013", "Ac0014", "Ac0015", "Ac0016",
            "Ac0017", "Ac0018", "Ac0019", "Ac0020", "Ac0021", "Ac0022", "Ac0030", "Ac0032"
        };

        /// <summary>The costumes the costume swap picks from; Costume_A is the noir costume.</summary>
        private static readonly string[] CostumeNames = { "Costume_Default", "Costume_A", "Costume_B", "Costume_C" };

        // One-hit KO, invulnerability and field of view (ohko, invul, wide, narrow)
        private readonly EffectTimer _ohkoTimer = new();
        private int _ohkoOriginalHitPoint;
        private readonly EffectTimer _invulTimer = new();
        private bool _originalInvincible;
        private bool _originalNoDamage;
        private readonly EffectTimer _fovTimer = new();
        private float _originalFOV;
        private float _targetFOV;

        public bool IsOneHitKO => _ohkoTimer.Active;
        public bool IsInvulnerable => _invulTimer.Active;
        public bool IsFOVActive => _fovTimer.Active;

        // Player scale (giant, tiny)
        private bool _scaleActive;
        private bool _isGiant;
        private float _scaleTimer;
        private float _targetScale;
        private float? _originalScale;
        private float? _originalCameraY;
        private int _scaleRequestId;
        private string? _scaleRequestID;
        private bool _scaleWasPaused;
        private bool _scalePausedForLadder;
        private bool _scalePausedForMotion;
        private object? _cameraTransform;
        private bool _cameraTransformErrorLogged;
        private bool _cameraHeightAdjustmentLogged;
        private float _aimBlend;
        private float _aimForwardX;
        private float _aimForwardZ;
        private float _aimZoomOffset;
        private bool _cachedAimingResult;
        private bool _hasCachedAimingResult;
        private DateTime _lastAimingCheck;
        private bool _lastLoggedAimingState;

        public bool IsScaleActive => _scaleActive;
        public bool IsGiant => _isGiant;

        // Player speed (fast, slow, hyper)
        private bool _speedActive;
        private bool _isFast;
        private float _speedTimer;
        private float _targetSpeed;
        private float? _originalSpeed;
        private int _speedRequestId;
        private string? _speedRequestID;
        private bool _speedWasPaused;
        private bool _wasReloading;
        private bool _motionPauseActive;
        private string? _lastMotionNodeSignature;
        private string? _lastMotionSource;

        /// <summary>Motion nodes (grabbed, hit, dying) during which the speed effect holds normal speed.</summary>
        private readonly HashSet<string> MotionPauseNodes = new() { "Grapple", "Damage", "Dead" };

        public bool IsSpeedActive => _speedActive;

        // Enemy size and speed (enemygiant, enemytiny, enemyfast, enemyslow)
        private readonly EffectTimer _enemySizeTimer = new();
        private readonly Dictionary<ManagedObject, (float X, float Y, float Z)> _enemyOriginalScales = new();
        private readonly EffectTimer _enemySpeedTimer = new();
        private readonly Dictionary<ManagedObject, float> _enemyOriginalSpeeds = new();

        private static bool IsLoggingEnabled => Logger.IsEnabled;

        /// <summary>
        /// Refreshes the managers, the player's condition and health, the motion state and whether
        /// the game is ready, in that order.
        /// </summary>
        public void Update()
        {
            // UpdateHealth must run before UpdateGameReady, because readiness reads _isPlayerAlive
            // and _currentPlayerCondition as UpdateHealth leaves them.
            UpdatePlayerManager();
            UpdateMainFlowManager();
            UpdateHealth();
            UpdateGameReady();
            UpdateMotionState();
        }

        private void UpdatePlayerManager()
        {
            // Fetched anew on every call rather than kept from the previous tick. A null result is
            // handled by UpdatePlayerCondition, which tries once more itself.
            _playerManager = API.GetManagedSingleton("app.ropeway.PlayerManager");
        }

        private void UpdateMainFlowManager()
        {
            _mainFlowManager = API.GetManagedSingleton("app.ropeway.gamemastering.MainFlowManager");
        }

        /// <summary>
        /// The character's name from the current player's id (pl0000 is Leon), and that id; "Unknown"
        /// and an empty id when there is no player.
        /// </summary>
        public string GetPlayerCharacterNameWithId(out string bodyId)
        {
            // Cleared before the lookup so that the out value is empty even when a call below
            // throws.
            bodyId = "";
            try
            {
                // Reads the singleton directly rather than the cached field, so this works even
                // before Update has run.
                var player = API.GetManagedSingleton("app.ropeway.PlayerManager")?.Call("get_CurrentPlayer") as ManagedObject;
                bodyId = player?.Call("get_Name") as string ?? "";
                // Example: "pl1000" maps to Claire. An id without the pl prefix, or one past the
                // last range, gives null here, which becomes "Unknown".
                return MapPlayerIdToCharacterName(bodyId) ?? "Unknown";
            }
            catch (Exception)
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Each call repeats the full singleton lookup and the id mapping; nothing is cached
        /// between calls.
        /// </summary>
        private bool IsLeon() => GetPlayerCharacterNameWithId(out _) == "Leon";

        private bool IsClaire() => GetPlayerCharacterNameWithId(out _) == "Claire";

        private static void LogInfo(string message) => Logger.LogInfo(message);

        /// <summary>
        /// Warnings go out through the info channel, marked only by the "Warning:" prefix.
        /// </summary>
        private static void LogWarning(string message) => Logger.LogInfo($"Warning: {message}");

        private static void LogError(string message) => Logger.LogError(message);

        /// <summary>
        /// Helper to get GameObjects from the scene root.
        /// </summary>
        private List<UnifiedObject> GetSceneRootGameObjects()
        {
            try
            {
                // The managed SceneManager singleton is tried first. The native one is asked only
                // when the managed singleton is null, not when its call returns nothing.
                ManagedObject? sceneObj = null;
                var sceneManagerManaged = API.GetManagedSingleton("via.SceneManager");
                if (sceneManagerManaged != null)
                {
                    sceneObj = sceneManagerManaged.Call("get_CurrentScene") as ManagedObject;
                }
                else
                {
                    var sceneManagerNative = API.GetNativeSingleton("via.SceneManager");
                    if (sceneManagerNative != null)
                    {
                        sceneObj = sceneManagerNative.Call("get_CurrentScene") as ManagedObject;
                    }
                }

                if (sceneObj == null)
                {
                    return new List<UnifiedObject>();
                }

                var resolved = TryResolveSceneRootGameObjects(sceneObj);
                if (resolved.Count == 0)
                {
                    // An empty result logs diagnostics about the scene type. That log is throttled
                    // by a signature, so a failure that keeps repeating logs once.
                    LogSceneRootLookupFailure(sceneObj);
                }

                return resolved;
            }
            catch { }
            // Any exception ends in an empty list, so callers can iterate the result without a
            // null check.
            return new List<UnifiedObject>();
        }

        /// <summary>
        /// Collects GameObjects from every probe that succeeds, not just the first one: root
        /// getters, then root fields, then fixed folder names through findFolder.
        /// </summary>
        private List<UnifiedObject> TryResolveSceneRootGameObjects(ManagedObject sceneObj)
        {
            var sceneType = sceneObj.GetTypeDefinition();
            if (sceneType == null)
            {
                return new List<UnifiedObject>();
            }

            var results = new List<UnifiedObject>();

            // Each getter is called only after FindMethod confirms the scene type defines it,
            // which keeps Call from being made on absent methods.
            string[] rootMethodNames =
            {
                "get_Root",
                "get_RootFolder",
                "get_RootObject",
                "get_RootGameObject",
                "get_GameObject"
            };

            foreach (var methodName in rootMethodNames)
            {
                if (sceneType.FindMethod(methodName) == null)
                {
                    continue;
                }

                if (sceneObj.Call(methodName) is UnifiedObject rootCandidate)
                {
                    var resolved = TryResolveGameObjectFromUnknown(rootCandidate);
                    if (resolved != null)
                    {
                        results.Add(resolved);
                    }
                }
            }

            // Same names as the getters above, read as fields. Both forms are tried because a
            // scene type may expose either one.
            string[] fieldNames =
            {
                "Root",
                "RootFolder",
                "RootObject",
                "RootGameObject",
                "GameObject"
            };

            foreach (var fieldName in fieldNames)
            {
                if (sceneType.FindField(fieldName) == null)
                {
                    continue;
                }

                if (sceneObj.GetField(fieldName) is UnifiedObject rootCandidate)
                {
                    var resolved = TryResolveGameObjectFromUnknown(rootCandidate);
                    if (resolved != null)
                    {
                        results.Add(resolved);
                    }
                }
            }

            // For each named folder found, the folder's own GameObject and every GameObject under
            // it, down to the depth limit, are added.
            if (sceneType.FindMethod("findFolder") != null)
            {
                string[] folderNames = { "root", "Root", "GUI_Rogue", "ModdedTemporaryObjects" };
                foreach (var folderName in folderNames)
                {
                    if (sceneObj.Call("findFolder", folderName) is UnifiedObject folderCandidate)
                    {
                        var resolved = TryResolveGameObjectFromUnknown(folderCandidate);
                        if (resolved != null)
                        {
                            results.Add(resolved);
                        }

                        results.AddRange(GatherGameObjectsFromFolder(folderCandidate));
                    }
                }
            }

            // Several probes can reach the same object, so Distinct drops the repeats, using
            // UnifiedObject's own equality.
            return results.Distinct().ToList();
        }

        private List<UnifiedObject> GatherGameObjectsFromFolder(UnifiedObject folder)
        {
            var results = new List<UnifiedObject>();
            // A depth of 6 yields seven levels of descendants: the call at depth 0 still yields
            // its children, and only depth -1 yields nothing.
            foreach (var entry in EnumerateFolderEntries(folder, 6))
            {
                // Folder entries that lead to no GameObject are skipped silently.
                var resolved = TryResolveGameObjectFromUnknown(entry);
                if (resolved != null)
                {
                    results.Add(resolved);
                }
            }

            return results;
        }

        /// <summary>
        /// Lazy and depth-first: each child is yielded before its own descendants, and maxDepth
        /// drops by one per level.
        /// </summary>
        private IEnumerable<UnifiedObject> EnumerateFolderEntries(UnifiedObject folder, int maxDepth)
        {
            if (maxDepth < 0)
            {
                yield break;
            }

            foreach (var child in EnumerateFolderChildren(folder))
            {
                yield return child;
                foreach (var nested in EnumerateFolderEntries(child, maxDepth - 1))
                {
                    yield return nested;
                }
            }
        }

        private IEnumerable<UnifiedObject> EnumerateFolderChildren(UnifiedObject folder)
        {
            var results = new List<UnifiedObject>();
            var folderType = folder.GetTypeDefinition();
            if (folderType == null)
            {
                return results;
            }

            // Logs the methods of this folder type the first time the type is seen, to help find
            // which accessors it has.
            LogFolderTypeMethodsIfNeeded(folderType);

            // Count getters are tried in this order, and the first defined getter whose result
            // parses as an integer wins.
            string[] childCountMethods = { "get_ChildCount", "get_FolderCount", "get_ChildFolderCount", "get_Count", "get_Length", "get_Size", "get_Num" };
            string[] childGetMethods = { "get_Child", "GetChild", "get_Folder", "GetFolder", "get_ChildFolder", "GetChildFolder", "get_Item", "Get" };

            int? childCount = null;
            foreach (var countMethodName in childCountMethods)
            {
                if (folderType.FindMethod(countMethodName) == null)
                {
                    continue;
                }

                var countObj = folder.Call(countMethodName);
                // Parsing the ToString form accepts any boxed integer type. For example, a boxed
                // long 3 becomes "3" and then 3.
                if (countObj != null && int.TryParse(countObj.ToString(), out var parsedCount))
                {
                    childCount = parsedCount;
                    break;
                }
            }

            // The indexed path is taken only for a positive count with a matching item getter, and
            // it returns at once, skipping the collection getters below. A count of 0 or none
            // found falls through to them.
            if (childCount.HasValue && childCount.Value > 0)
            {
                // The first getter name the type defines is used. A type with both get_Item and
                // Get uses get_Item.
                var childGetMethod = childGetMethods.FirstOrDefault(methodName => folderType.FindMethod(methodName) != null);
                if (!string.IsNullOrEmpty(childGetMethod))
                {
                    for (int i = 0; i < childCount.Value; i++)
                    {
                        // Results that are not UnifiedObjects are dropped, so the list can hold
                        // fewer entries than the count.
                        if (folder.Call(childGetMethod, i) is UnifiedObject child)
                        {
                            results.Add(child);
                        }
                    }

                    return results;
                }
            }

            // The fallback adds whatever each of these collection getters returns. The same child
            // can appear more than once here; the repeats are removed later by Distinct in
            // TryResolveSceneRootGameObjects.
            if (folderType.FindMethod("get_Children") != null)
            {
                var children = folder.Call("get_Children");
                foreach (var child in EnumerateUnifiedList(children))
                {
                    results.Add(child);
                }
            }

            if (folderType.FindMethod("get_Folders") != null)
            {
                var folders = folder.Call("get_Folders");
                foreach (var child in EnumerateUnifiedList(folders))
                {
                    results.Add(child);
                }
            }

            if (folderType.FindMethod("getAllSubFolders") != null)
            {
                var subFolders = folder.Call("getAllSubFolders");
                foreach (var child in EnumerateUnifiedList(subFolders))
                {
                    results.Add(child);
                }
            }

            if (folderType.FindMethod("get_SceneFolder") != null)
            {
                if (folder.Call("get_SceneFolder") is UnifiedObject sceneFolder)
                {
                    results.Add(sceneFolder);
                }
            }

            return results;
        }

        /// <summary>
        /// The game objects held by an array or other collection; anything else gives none.
        /// </summary>
        private IEnumerable<UnifiedObject> EnumerateUnifiedList(object? list)
        {
            // A null value or one that is not enumerable yields nothing. Items that are not
            // UnifiedObjects are skipped.
            if (list is System.Collections.IEnumerable items)
            {
                foreach (var item in items)
                {
                    if (item is UnifiedObject unified)
                    {
                        yield return unified;
                    }
                }
            }
        }

        private void LogFolderTypeMethodsIfNeeded(TypeDefinition folderType)
        {
            if (folderType == null)
            {
                return;
            }

            // The key is the short Name, then FullName, then "Folder", so two types with the same
            // short name share one log entry.
            var typeSignature = folderType.Name ?? folderType.FullName ?? "Folder";
            if (_loggedFolderTypeSignatures.Contains(typeSignature))
            {
                return;
            }

            _loggedFolderTypeSignatures.Add(typeSignature);

            var candidates = new List<string>();
            foreach (var method in folderType.Methods)
            {
                var name = method.Name;
                if (name.IndexOf("Child", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Folder", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("GameObject", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Transform", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Object", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    candidates.Add(name);
                    // At most 40 matching names are logged per type.
                    if (candidates.Count >= 40)
                    {
                        break;
                    }
                }
            }

            LogInfo($"GameState: Folder type '{typeSignature}' methods: {string.Join(", ", candidates)}");
        }

        private void LogSceneRootLookupFailure(ManagedObject sceneObj)
        {
            try
            {
                var sceneType = sceneObj.GetTypeDefinition();
                var sceneTypeName = sceneType?.Name ?? sceneType?.FullName ?? "unknown";
                var hasFindFolder = sceneType?.FindMethod("findFolder") != null;
                // The signature combines the type name with whether findFolder exists. This
                // failure report is written again only when the signature changes.
                var signature = $"{sceneTypeName}|findFolder={hasFindFolder}";
                if (_lastSceneRootLookupSignature == signature)
                {
                    return;
                }
                _lastSceneRootLookupSignature = signature;

                LogInfo($"GameState: Scene root lookup failed (type={sceneTypeName}, findFolder={hasFindFolder})");

                // Repeats the findFolder probes of the lookup and reports, for each folder name,
                // what came back and whether it led to a GameObject.
                if (hasFindFolder)
                {
                    string[] folderNames = { "root", "Root", "GUI_Rogue", "ModdedTemporaryObjects" };
                    foreach (var folderName in folderNames)
                    {
                        var folderObj = sceneObj.Call("findFolder", folderName);
                        LogInfo($"GameState: Scene findFolder '{folderName}' => {DescribeSceneObject(folderObj)}");

                        if (folderObj is UnifiedObject folderUnified)
                        {
                            var folderType = folderUnified.GetTypeDefinition();
                            LogFolderTypeMethodsIfNeeded(folderType);

                            var resolved = TryResolveGameObjectFromUnknown(folderUnified);
                            LogInfo($"GameState: Scene findFolder '{folderName}' resolved GameObject={resolved != null}");
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Describes a call result for the logs: "null", "ManagedObject:Name", "NativeObject:Name",
        /// or the CLR type name otherwise, such as "Int32" for a boxed int.
        /// </summary>
        private static string DescribeSceneObject(object? obj)
        {
            if (obj == null)
            {
                return "null";
            }

            if (obj is ManagedObject managed)
            {
                var typeName = managed.GetTypeDefinition()?.Name ?? managed.GetTypeDefinition()?.FullName ?? "ManagedObject";
                return $"ManagedObject:{typeName}";
            }

            if (obj is NativeObject native)
            {
                var typeName = native.GetTypeDefinition()?.Name ?? native.GetTypeDefinition()?.FullName ?? "NativeObject";
                return $"NativeObject:{typeName}";
            }

            return obj.GetType().Name;
        }

        private UnifiedObject? TryResolveGameObjectFromUnknown(UnifiedObject obj)
        {
            // Starts the search at depth 0. The overload below gives up past depth 4, so at most
            // five levels of hops are followed.
            return TryResolveGameObjectFromUnknown(obj, 0);
        }

        private UnifiedObject? TryResolveGameObjectFromUnknown(UnifiedObject? obj, int depth)
        {
            if (obj == null || depth > 4)
            {
                return null;
            }

            var objType = obj.GetTypeDefinition();
            if (objType == null)
            {
                return null;
            }

            // A defined get_GameObject ends the search whatever it returns. A null result here is
            // passed on as is, without trying the routes below.
            if (objType.FindMethod("get_GameObject") != null)
            {
                return obj.Call("get_GameObject") as UnifiedObject;
            }

            // Objects that expose a transform are resolved through it. A call that does not give a
            // UnifiedObject ends the search with null.
            if (objType.FindMethod("get_Transform") != null)
            {
                if (obj.Call("get_Transform") is not UnifiedObject transform)
                {
                    return null;
                }

                return GetTransformGameObject(transform);
            }

            // Each defined reference getter is followed recursively, and the first route that
            // resolves wins, so this order sets priority; for example, get_Root is tried before
            // get_Parent.
            string[] propertyMethods =
            {
                "get_Root",
                "get_RootFolder",
                "get_RootObject",
                "get_RootGameObject",
                "get_Object",
                "get_Target",
                "get_Parent",
                "get_ParentFolder",
                "get_Folder",
                "get_Owner",
                "get_OwnerGameObject"
            };

            foreach (var methodName in propertyMethods)
            {
                if (objType.FindMethod(methodName) == null)
                {
                    continue;
                }

                var nextObj = obj.Call(methodName) as UnifiedObject;
                var resolved = TryResolveGameObjectFromUnknown(nextObj, depth + 1);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            // Same walk over fields, with several spellings of each name, tried only after every
            // getter has failed.
            string[] fieldNames =
            {
                "Root",
                "RootFolder",
                "RootObject",
                "RootGameObject",
                "GameObject",
                "gameObject",
                "_gameObject",
                "m_GameObject",
                "Object",
                "Parent",
                "ParentFolder",
                "Owner",
                "OwnerGameObject",
                "ownerGameObject"
            };

            foreach (var fieldName in fieldNames)
            {
                if (objType.FindField(fieldName) == null)
                {
                    continue;
                }

                var nextObj = obj.GetField(fieldName) as UnifiedObject;
                var resolved = TryResolveGameObjectFromUnknown(nextObj, depth + 1);
                if (resolved != null)
                {
                    return resolved;
                }
            }

            // Last resort: an object whose type name contains "GameObject", in any case, counts as
            // the GameObject itself.
            var typeName = objType.Name ?? objType.FullName;
            if (!string.IsNullOrEmpty(typeName)
                && typeName.IndexOf("GameObject", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return obj;
            }

            return null;
        }

        private UnifiedObject? GetTransformGameObject(UnifiedObject transform)
        {
            var transformType = transform.GetTypeDefinition();
            // The transform's get_GameObject is preferred. The ownerGameObject field is read only
            // when that method is absent.
            if (transformType?.FindMethod("get_GameObject") != null)
            {
                return transform.Call("get_GameObject") as UnifiedObject;
            }

            if (transformType?.FindField("ownerGameObject") != null)
            {
                return transform.GetField("ownerGameObject") as UnifiedObject;
            }

            return null;
        }

        private static string? GetGameObjectName(UnifiedObject gameObject)
        {
            // get_Name is used when the type defines it, even if it gives null. Only types without
            // it fall back to the getValidName extension.
            if (gameObject.GetTypeDefinition()?.FindMethod("get_Name") != null)
            {
                return gameObject.Call("get_Name")?.ToString();
            }

            var nameFromExtension = TryCallGameObjectExtensionString("getValidName", gameObject);
            if (!string.IsNullOrEmpty(nameFromExtension))
            {
                return nameFromExtension;
            }

            return null;
        }

        private static string? TryGetGameObjectFullPath(UnifiedObject gameObject)
        {
            return TryCallGameObjectExtensionString("getFullPath", gameObject);
        }

        private static string? TryCallGameObjectExtensionString(string methodName, UnifiedObject gameObject)
        {
            try
            {
                // The extension type is looked up in the type database on every call. The method
                // is invoked as a static with the GameObject as its only argument, and any
                // exception gives null.
                var tdb = TDB.Get();
                var extensionType = tdb?.FindType("app.ropeway.GameObjectExtension");
                if (extensionType == null)
                {
                    return null;
                }

                var method = extensionType.FindMethod(methodName);
                if (method == null)
                {
                    return null;
                }

                var result = method.Invoke(null, new object?[] { gameObject });
                return result.ToString();
            }
            catch { }

            return null;
        }

        private static bool IsAccessoryObjectName(string? name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Case-insensitive substring test. For example, "Head_AC0012_mesh" matches through
            // "ac0012", and any name containing "accessory" matches as well.
            var normalized = name.ToLowerInvariant();
            if (normalized.Contains("accessory"))
            {
                return true;
            }

            foreach (var id in KnownAccessoryIds)
            {
                if (normalized.Contains(id.ToLowerInvariant()))
                {
                    return true;
                }
            }

            return false;
        }

        private static void DestroyGameObject(UnifiedObject gameObject)
        {
            try
            {
                // The static destroy(via.GameObject), found by its signature, is preferred; an
                // instance destroy method is the fallback. Failures are swallowed, so a destroy
                // that does not happen goes unreported.
                var viaGameObjectType = API.GetTDB()?.FindType("via.GameObject");
                var destroyMethod = viaGameObjectType?.FindMethod("destroy(via.GameObject)");
                if (destroyMethod != null)
                {
                    destroyMethod.Invoke(null, new object?[] { gameObject });
                    return;
                }

                if (gameObject.GetTypeDefinition()?.FindMethod("destroy") != null)
                {
                    gameObject.Call("destroy");
                }
            }
            catch { }
        }

        /// <summary>
        /// Destroys every accessory found in the scene, then creates a GameObject named by the
        /// accessory id under the player's head GameObject.
        /// </summary>
        public bool TryWearAccessory(string accessoryId)
        {
            try
            {
                // Returns false before the scene is touched when the id is empty or no head
                // GameObject can be found.
                var id = NormalizeAccessoryId(accessoryId);
                var head = GetPlayerHeadGameObject();
                if (id == null || head == null)
                {
                    return false;
                }

                // Removes every scene-root object that matches the accessory test, including an
                // earlier copy of the requested id, so only one accessory remains afterwards.
                foreach (var gameObject in GetSceneRootGameObjects())
                {
                    var name = GetGameObjectName(gameObject);
                    if (IsAccessoryObjectName(name))
                    {
                        LogInfo($"GameState: Removing accessory {TryGetGameObjectFullPath(gameObject) ?? name}");
                        DestroyGameObject(gameObject);
                    }
                }

                var createMethod = API.GetTDB()?.FindType("via.GameObject")?.FindMethod("create(System.String)");
                // If the create method is missing or returns no ManagedObject, the result is
                // false, but the removals above have already taken place.
                if (createMethod?.Invoke(null, new object?[] { id }) is not ManagedObject accessory)
                {
                    return false;
                }

                var transform = accessory.Call("get_Transform") as ManagedObject;
                // When the new object has no transform, no parent is set and the method still
                // returns true.
                transform?.Call("set_Parent", head.Call("get_Transform")!);
                LogInfo($"GameState: Accessory on {TryGetGameObjectFullPath(accessory) ?? id}");
                return true;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error putting on accessory - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gives the player another costume picked at random; the noir costume (Costume_A) is
        /// among the picks only while Allow Noir Costume is on.
        /// </summary>
        public bool TryRandomizeCostume()
        {
            try
            {
                var playerManager = API.GetManagedSingleton("app.ropeway.PlayerManager");
                if (playerManager == null)
                {
                    return false;
                }

                // If the getter returns something other than a string, current is null and no
                // costume is excluded as the current one.
                var current = playerManager.Call("get_CurrentCostume") as string;
                // Example: with Costume_B worn and noir off, the choices are Costume_Default and
                // Costume_C. With noir on, Costume_A is added to them.
                var choices = CostumeNames
                    .Where(name => name != current && (name != "Costume_A" || RE2CrowdControlPlugin.AllowNoirCostume))
                    .ToList();
                // Next(count) picks an index from 0 to count-1 with equal chance.
                var costume = choices[_random.Next(choices.Count)];
                playerManager.Call("set_CurrentCostume", costume);
                LogInfo($"GameState: Costume changed to {costume}");
                return true;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error changing costume - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Applies the first filter on the current scene's post-effect custom layer whose name
        /// contains filterKey, ignoring case. Returns true when the filter is applied or is already
        /// the current one.
        /// </summary>
        public bool TryApplyPostEffectFilter(string filterKey)
        {
            try
            {
                // A null, empty or blank key returns false before the layer is looked up.
                if (string.IsNullOrWhiteSpace(filterKey))
                {
                    return false;
                }

                var customLayer = GetPostEffectCustomLayer();
                if (customLayer == null)
                {
                    LogWarning("GameState: PostEffect custom layer not available");
                    return false;
                }

                var paramList = GetPostEffectFilterParams(customLayer);
                var availableNames = new List<string>();
                ManagedObject? selected = null;
                string? selectedName = null;

                foreach (var paramObj in paramList)
                {
                    var name = GetPostEffectParamName(paramObj);
                    if (!string.IsNullOrEmpty(name))
                    {
                        availableNames.Add(name);
                    }

                    // Only the first match is kept, but the loop goes on so that every name can be
                    // logged. For example, the key "sepia" would pick "Filter_Sepia".
                    if (selected == null && name != null
                        && name.IndexOf(filterKey, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        selected = paramObj;
                        selectedName = name;
                    }
                }

                // The available names are logged only when the joined list differs from the one
                // logged last.
                var signature = string.Join("|", availableNames);
                if (!string.Equals(_lastPostEffectListSignature, signature, StringComparison.Ordinal))
                {
                    _lastPostEffectListSignature = signature;
                    LogInfo($"GameState: Available filters ({availableNames.Count}): {string.Join(", ", availableNames)}");
                }

                if (selected == null)
                {
                    LogWarning($"GameState: Filter '{filterKey}' not found");
                    return false;
                }

                // Compared by reference with the parameter last applied here, so asking again for
                // the same filter does no further calls.
                if (_currentPostEffectParam != null && ReferenceEquals(_currentPostEffectParam, selected))
                {
                    return true;
                }

                var customLayerType = customLayer.GetTypeDefinition();
                // applyPostEffectParam must exist. set_CurrentParam is called afterwards only when
                // the layer type defines it.
                if (customLayerType?.FindMethod("applyPostEffectParam") == null)
                {
                    LogWarning("GameState: CustomLayer applyPostEffectParam not available");
                    return false;
                }

                customLayer.Call("applyPostEffectParam", selected);
                if (customLayerType.FindMethod("set_CurrentParam") != null)
                {
                    customLayer.Call("set_CurrentParam", selected);
                }

                // Stored only after the apply call succeeds, so a call that throws leaves the
                // previous filter recorded.
                _currentPostEffectParam = selected;
                _currentPostEffectName = selectedName ?? filterKey;
                LogInfo($"GameState: Applied filter {_currentPostEffectName}");
                return true;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error applying filter - {ex.Message}");
                return false;
            }
        }

        /// <summary>The post-effect custom layer of the current scene.</summary>
        private ManagedObject? GetPostEffectCustomLayer()
        {
            // Unlike GetSceneRootGameObjects, this asks only the native SceneManager singleton.
            var scene = API.GetNativeSingleton("via.SceneManager")?.Call("get_CurrentScene") as ManagedObject;
            return scene?.Call("get_PostEffectCustomLayer") as ManagedObject;
        }

        private IEnumerable<ManagedObject> GetPostEffectFilterParams(ManagedObject layer)
        {
            // The filter list goes through EnumerateUnifiedList, keeping only ManagedObject items.
            // A null list gives no parameters.
            return EnumerateUnifiedList(layer.Call("get_FilterParams")).OfType<ManagedObject>();
        }

        private string? GetPostEffectParamName(ManagedObject param)
        {
            return param.Call("get_Name") as string;
        }

        private static string? NormalizeAccessoryId(string accessoryId)
        {
            var trimmed = accessoryId.Trim();
            if (trimmed.Length == 0)
            {
                // An empty or blank id gives null, which makes TryWearAccessory return false.
                return null;
            }

            // The prefix test ignores case and rebuilds the string with a capitalised "Ac", so
            // "ac12" and "AC12" both become "Ac12".
            if (trimmed.StartsWith("Ac", StringComparison.OrdinalIgnoreCase))
            {
                return "Ac" + trimmed[2..];
            }

            if (trimmed.All(char.IsDigit))
            {
                // An id made only of digits is padded to four digits, so "12" becomes "Ac0012".
                // Longer ids are kept whole, because PadLeft never shortens, so "12345" becomes
                // "Ac12345".
                return "Ac" + trimmed.PadLeft(4, '0');
            }

            // Any other form passes through trimmed but otherwise unchanged.
            return trimmed;
        }

        private ManagedObject? GetPlayerHeadGameObject()
        {
            try
            {
                // Depends on the condition cached by UpdatePlayerCondition, so this returns null
                // until that lookup has succeeded.
                if (_currentPlayerCondition is not ManagedObject condition)
                {
                    return null;
                }

                // Reads the backing field of the HeadJoint auto-property, then turns the joint's
                // owner into a GameObject, through the method first and the ownerGameObject field
                // second.
                var headJoint = condition.GetField("<HeadJoint>k__BackingField") as ManagedObject;
                var owner = headJoint?.Call("get_Owner") as ManagedObject;
                ManagedObject? gameObj = null;

                if (owner != null)
                {
                    var ownerType = owner.GetTypeDefinition();
                    if (ownerType?.FindMethod("get_GameObject") != null)
                    {
                        gameObj = owner.Call("get_GameObject") as ManagedObject;
                    }
                    else if (ownerType?.FindField("ownerGameObject") != null)
                    {
                        gameObj = owner.GetField("ownerGameObject") as ManagedObject;
                    }
                }

                if (gameObj != null)
                {
                    return gameObj;
                }

                // Fallback: the current player's own GameObject. In that case the accessory is
                // parented to the player object rather than to the head.
                var playerManagerObj = API.GetManagedSingleton("app.ropeway.PlayerManager");
                var currentPlayer = playerManagerObj?.Call("get_CurrentPlayer") as ManagedObject;

                if (currentPlayer == null)
                {
                    return null;
                }

                if (currentPlayer.GetTypeDefinition()?.FindMethod("get_GameObject") != null)
                {
                    return currentPlayer.Call("get_GameObject") as ManagedObject;
                }
            }
            catch
            {
                // Any exception along either route counts as no head found.
                return null;
            }

            return null;
        }

        private static string? MapPlayerIdToCharacterName(string playerId)
        {
            // Needs a "pl" prefix in any case, followed by text that int.TryParse accepts.
            if (!playerId.StartsWith("pl", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // For example, "pl0100" gives 100, which maps to Leon. A sign is accepted too, so
            // "pl-5" gives -5 and also maps to Leon.
            if (!int.TryParse(playerId[2..], out var suffix))
            {
                return null;
            }

            // Upper bounds are checked in ascending order, so each branch covers everything from
            // the previous bound up to its own. For example, 4150 gives Tofu, 4300 gives Kendo,
            // and 7000 gives null.
            if (suffix < 1000)
            {
                return "Leon";
            }

            if (suffix < 2000)
            {
                return "Claire";
            }

            if (suffix < 3000)
            {
                return "Ada";
            }

            if (suffix < 4000)
            {
                return "Sherry";
            }

            if (suffix < 4100)
            {
                return "Hunk";
            }

            if (suffix < 4200)
            {
                return "Tofu";
            }

            if (suffix < 5100)
            {
                return "Kendo";
            }

            if (suffix < 5200)
            {
                return "Irons";
            }

            if (suffix < 5300)
            {
                return "Ben";
            }

            if (suffix < 5400)
            {
                return "Annette";
            }

            if (suffix < 5500)
            {
                return "Chris";
            }

            if (suffix < 5600)
            {
                return "Ethan";
            }

            if (suffix < 5700)
            {
                return "USS";
            }

            if (suffix < 5800)
            {
                return "Marvin";
            }

            if (suffix < 6100)
            {
                return "William";
            }

            if (suffix < 6500)
            {
                return "Katherine";
            }

            return null;
        }

        public bool IsWeaponAvailableForCharacter(string weaponKey)
        {
            // Check if all weapons are allowed (debug mode)
            if (RE2CrowdControlPlugin.AllowAllWeapons)
            {
                return true;
            }

            // If it's not a character-specific weapon, it's always available
            if (!ItemData.LeonWeapons.Contains(weaponKey) && !ItemData.ClaireWeapons.Contains(weaponKey))
            {
                return true;
            }

            // If we're Leon and it's a Leon weapon, available
            if (IsLeon() && ItemData.LeonWeapons.Contains(weaponKey))
            {
                return true;
            }

            // If we're Claire and it's a Claire weapon, available
            if (IsClaire() && ItemData.ClaireWeapons.Contains(weaponKey))
            {
                return true;
            }

            // Reached when the key is character-specific but the current character, which may be
            // "Unknown", does not own it. A key listed for both characters is allowed for either
            // one.
            return false;
        }

        public bool IsAmmoAvailableForCharacter(string ammoKey)
        {
            // Check if all weapons are allowed (debug mode)
            if (RE2CrowdControlPlugin.AllowAllWeapons)
            {
                return true;
            }

            // If it's not a character-specific ammo, it's always available
            if (!ItemData.LeonAmmo.Contains(ammoKey) && !ItemData.ClaireAmmo.Contains(ammoKey))
            {
                return true;
            }

            // If we're Leon and it's Leon ammo, available
            if (IsLeon() && ItemData.LeonAmmo.Contains(ammoKey))
            {
                return true;
            }

            // If we're Claire and it's Claire ammo, available
            if (IsClaire() && ItemData.ClaireAmmo.Contains(ammoKey))
            {
                return true;
            }

            // Same rule as for weapons: character-specific ammo is refused when the current
            // character is neither owner.
            return false;
        }

        private void UpdatePlayerCondition()
        {
            // Both fields are cleared first, so a failed lookup leaves them null rather than
            // holding a previous player's objects.
            _currentPlayerCondition = null;
            _hitPointController = null;

            if (_playerManager == null)
            {
                UpdatePlayerManager();
                if (_playerManager == null) return;
            }

            try
            {
                var playerManager = _playerManager as ManagedObject;
                if (playerManager == null) return;

                var currentPlayer = playerManager.Call("get_CurrentPlayer");
                // The condition is read only when a current player exists, so no condition is
                // cached while there is no player.
                if (currentPlayer == null) return;

                var playerCondition = playerManager.Call("get_CurrentPlayerCondition");
                if (playerCondition != null)
                {
                    _currentPlayerCondition = playerCondition;

                    // Get HitPointController from PlayerCondition
                    try
                    {
                        var conditionObj = playerCondition as ManagedObject;
                        if (conditionObj != null)
                        {
                            // Reads the backing field of the auto-property directly.
                            _hitPointController = conditionObj.GetField("<HitPointController>k__BackingField");
                        }
                    }
                    catch (Exception)
                    {
                        // Error getting HitPointController
                    }
                }
            }
            catch (Exception)
            {
                // Player not ready, will try again next tick
            }
        }

        private void UpdateHealth()
        {
            // Reset on each call, so any failed read reports zero health and a dead player for
            // this tick.
            _currentHealth = 0;
            _maxHealth = 0;
            _isPlayerAlive = false;

            // A controller cached on an earlier tick is reused. The condition lookup runs only
            // while the controller is null.
            if (_hitPointController == null)
            {
                UpdatePlayerCondition();
                if (_hitPointController == null) return;
            }

            try
            {
                var hpController = _hitPointController as ManagedObject;
                var currentHPObj = hpController?.Call("get_CurrentHitPoint");
                var defaultHPObj = hpController?.Call("get_DefaultHitPoint");

                // Both values must come back. For example, a current of 0 with a default of 1200
                // gives health 0 of 1200 and marks the player dead.
                if (currentHPObj != null && defaultHPObj != null)
                {
                    _currentHealth = Convert.ToSingle(currentHPObj);
                    _maxHealth = Convert.ToSingle(defaultHPObj);
                    _isPlayerAlive = _currentHealth > 0;
                }
            }
            catch (Exception)
            {
                // HP getter not available
            }
        }

        private void UpdateGameReady()
        {
            // Starts false; every early return below sets its own value.
            _isGameReady = false;

            // Condition 1: Check MainFlow state == GAME (6)
            if (_mainFlowManager == null)
            {
                // If MainFlow not available, skip this check and rely on others
                _isGameReady = _isPlayerAlive;
                return;
            }

            try
            {
                var mainFlow = _mainFlowManager as ManagedObject;
                // A missing field, like a missing manager, falls back to the alive flag. On these
                // fallback paths the event and GUI checks are never run.
                var mainStateObj = mainFlow?.GetField("_CurrentMainState");
                if (mainStateObj == null)
                {
                    _isGameReady = _isPlayerAlive;
                    return;
                }

                // Convert.ToInt32 accepts the boxed enum or integer value that the field read
                // returns.
                int mainState = Convert.ToInt32(mainStateObj);

                // GAME = 6 in MainState enum
                if (mainState != 6) // Not in GAME state
                {
                    _isGameReady = false;
                    return;
                }
            }
            catch (Exception)
            {
                // A failed main-state read also falls back to the alive flag alone.
                _isGameReady = _isPlayerAlive;
                return;
            }

            // Condition 2: Player must be alive
            if (!_isPlayerAlive || _currentPlayerCondition == null)
            {
                // A dead player, or no cached condition, means not ready, even in the main game
                // state.
                _isGameReady = false;
                return;
            }

            // Condition 3: Not in event/cutscene
            try
            {
                var conditionObj = _currentPlayerCondition as ManagedObject;
                if (conditionObj != null)
                {
                    // Reads the IsEvent backing field. A null value, or a failed read, does not
                    // block readiness.
                    var isEventObj = conditionObj.GetField("<IsEvent>k__BackingField");
                    if (isEventObj != null && Convert.ToBoolean(isEventObj))
                    {
                        _isGameReady = false;
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Can't check IsEvent, continue
            }

            // Condition 4: GUI checks
            try
            {
                // The GUI flags are checked in order, and the first one that is true makes the
                // game not ready. Null results are ignored, and if the whole GUI check throws,
                // readiness is decided by the checks above alone.
                var guiMaster = API.GetManagedSingleton("app.ropeway.gui.GUIMaster");
                if (guiMaster != null)
                {
                    // Check if inventory/map/menu is open
                    object? getterCheck = guiMaster.Call("get_IsOpenInventory");
                    if (getterCheck != null && Convert.ToBoolean(getterCheck))
                    {
                        _isGameReady = false;
                        return;
                    }

                    getterCheck = guiMaster.Call("get_IsOpenMap");
                    if (getterCheck != null && Convert.ToBoolean(getterCheck))
                    {
                        _isGameReady = false;
                        return;
                    }

                    getterCheck = guiMaster.Call("get_IsOpenPause");
                    if (getterCheck != null && Convert.ToBoolean(getterCheck))
                    {
                        _isGameReady = false;
                        return;
                    }

                    getterCheck = guiMaster.Call("get_IsOpenPauseForEvent");
                    if (getterCheck != null && Convert.ToBoolean(getterCheck))
                    {
                        _isGameReady = false;
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // GUI checks failed, continue with other checks
            }

            // All checks passed
            _isGameReady = true;
        }
    }
}
