/*
 * Runs a REFramework plugin that links the game to a Crowd Control connection. EntryPoint loads
 * the config, builds a GameState, registers every effect by code in a dictionary and starts a
 * CCConnection. Incoming requests go to HandleRequest, which looks up the effect, runs it under an
 * eight-second timeout and sends back a status. OnUpdateMotion runs every frame: it advances timed
 * effects on GameState, reports their Paused, Resumed and Stopped transitions, runs spawn and load
 * cleanup, and keeps the effect menu in step with the current character. OnPreBeginRendering
 * reapplies camera changes before each render, and OnDrawUI draws the config window. All state is
 * static and shared by these callbacks and the connection's handler; HandleRequest, OnUpdateMotion
 * and OnPreBeginRendering return early until EntryPoint sets _isInitialized as its last step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using ImGuiNET;
using REFrameworkNET;
using REFrameworkNET.Attributes;
using REFrameworkNET.Callbacks;
using RE2DotNet_CC.Effects;

namespace RE2DotNet_CC
{
    /// <summary>
    /// Static plugin host. REFramework calls its attributed entry, exit and callback methods, and
    /// CCConnection calls HandleRequest. Every field is shared across those callers, so a field
    /// that ExitPoint resets must be null-checked wherever it is read.
    /// </summary>
    public class RE2CrowdControlPlugin
    {
        /// <summary>
        /// Crowd Control connection. It is null before EntryPoint creates it and after ExitPoint
        /// disposes it. The per-frame response code sends through whichever instance this field
        /// holds at the time of the call.
        /// </summary>
        private static CCConnection? _connection;
        /// <summary>
        /// Shared game state that every effect acts on and that OnUpdateMotion advances each frame.
        /// ExitPoint sets it to null, so readers check it before use.
        /// </summary>
        private static GameState? _gameState;
        /// <summary>
        /// Lazily built set of "giveweap_" codes. This field and the four below are filled on first
        /// use, either from the keys of _effects or from a fixed list. They are reused afterwards,
        /// so they only reflect effects registered before their first use.
        /// </summary>
        private static HashSet<string>? _weaponEffectCodes;
        /// <summary>
        /// Holds only those "giveammo_" codes whose ammo suffix appears in Leon's or Claire's ammo
        /// list.
        /// </summary>
        private static HashSet<string>? _ammoEffectCodes;
        private static HashSet<string>? _enemyEffectCodes;
        /// <summary>
        /// Fixed set of five inventory-altering codes. The menu hides them together for characters
        /// that are not allowed to manipulate weapons.
        /// </summary>
        private static HashSet<string>? _weaponManipulationCodes;
        /// <summary>
        /// Fixed set holding only "spawn_costume". The menu shows it for Leon and Claire alone.
        /// </summary>
        private static HashSet<string>? _costumeEffectCodes;
        private const bool EnableRequestGate = false;
        private static readonly SemaphoreSlim _requestGate = new(20, 20);

        /// <summary>
        /// Registry of effects keyed by code. It uses the default case-sensitive comparer, so a
        /// request code must match the registered spelling exactly. Registering the same code twice
        /// keeps the later effect.
        /// </summary>
        private static Dictionary<string, IEffect> _effects = new Dictionary<string, IEffect>();
        /// <summary>
        /// Set to true only as the last step of EntryPoint, and set back to false as the first step
        /// of ExitPoint. While it is false, HandleRequest and the per-frame callbacks do nothing.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Time of the previous OnUpdateMotion call, used to measure dt. It starts at the moment
        /// the static fields are initialized, so the first frame's dt covers all the time since
        /// then.
        /// </summary>
        private static DateTime _lastUpdateTime = DateTime.Now;
        /// <summary>
        /// Pause state that was last logged, so the paused and resumed messages are written once
        /// per transition rather than every frame.
        /// </summary>
        private static bool _wasPaused = false;
        /// <summary>
        /// Records that a Paused response has already gone out for the current one-hit-KO request,
        /// so a long pause produces a single Paused message. It is cleared on resume. The next four
        /// flags do the same for invincibility, FOV, scale and speed.
        /// </summary>
        private static bool _ohkoWasPaused = false;
        private static bool _invulWasPaused = false;
        private static bool _fovWasPaused = false;
        private static bool _scaleWasPaused = false;
        private static bool _speedWasPaused = false;
        /// <summary>
        /// Latch that makes load cleanup run once per load. It resets on the first frame where no
        /// load is detected.
        /// </summary>
        private static bool _loadCleanupTriggered = false;
        /// <summary>
        /// Passed by ref to ImGui.Begin, which clears it when the window's close button is used.
        /// </summary>
        private static bool _showConfigWindow = true;

        // Config
        private static PluginConfig? _config;
        /// <summary>
        /// Reports the Logger's current state, which the config checkbox keeps in step with the
        /// EnableLogging setting.
        /// </summary>
        public static bool IsLoggingEnabled => Logger.IsEnabled;
        /// <summary>
        /// Character and raw name for which menu visibility was last sent. A new send happens only
        /// when one of them differs. Both start as Unknown/"Unknown", so on the first ready frame
        /// any other name triggers a send.
        /// </summary>
        private static PlayerCharacter _lastMenuCharacter = PlayerCharacter.Unknown;
        private static string _lastMenuCharacterName = "Unknown";
        /// <summary>
        /// True when the last send was the all-weapons variant. It stops that variant from being
        /// resent every frame for the same character.
        /// </summary>
        private static bool _lastMenuAllWeapons = false;

        /// <summary>
        /// Characters that the menu logic tells apart. The game's name string maps to these values
        /// by exact, case-sensitive match, and any other name becomes Unknown.
        /// </summary>
        private enum PlayerCharacter
        {
            Unknown = 0,
            Leon = 1,
            Claire = 2,
            Ada = 3,
            Sherry = 4,
        }
        
        // REFramework EntryPoint - called when plugin is loaded
        [PluginEntryPoint]
        public static void EntryPoint()
        {
            // The order of these steps matters: the spawn limit and the effects exist before the
            // connection starts, so a request that arrives straight away finds both ready.
            try
            {
                // Disable logging by default until config load defines behavior.
                Logger.SetEnabled(false);

                // Load config
                _config = PluginConfig.Load();
                Logger.LogInfo($"RE2DotNet-CC: Config loaded - ShowNameplates: {_config.ShowNameplates}");
                // Applies the saved limit before any spawn effect can run. The config slider
                // changes it again later.
                EnemySpawnManager.SetMaxSpawnedEnemies(_config.MaxSpawnedEnemies);
                
                // Initialize game state
                _gameState = new GameState();
                Logger.LogInfo("RE2DotNet-CC: GameState initialized");
                
                // Register effects (constructor handles logging)
                RegisterEffects();
                Logger.LogInfo($"RE2DotNet-CC: Registered {_effects.Count} effects");
                
                // Initialize and start Crowd Control connection
                _connection = new CCConnection();
                // The handler is attached before Start, so any request received once the
                // connection runs is delivered to HandleRequest.
                _connection.OnRequestReceived += HandleRequest;
                _connection.Start();
                Logger.LogInfo("RE2DotNet-CC: Crowd Control connection started");
                
                // If any step above throws, control jumps to the catch and this flag stays false.
                // HandleRequest and the frame callbacks then stay inert, even though some parts
                // may already have been built.
                _isInitialized = true;

                Logger.LogInfo("RE2DotNet-CC: Plugin loaded successfully!");
            }
            catch (Exception ex)
            {
                // Failures are only logged. The plugin remains loaded without an active connection
                // or effect handling.
                Logger.LogError($"RE2DotNet-CC: Failed to initialize - {ex.Message}");
                Logger.LogError($"Stack trace: {ex.StackTrace}");
            }
        }
        
        // Config UI
        [Callback(typeof(ImGuiRender), CallbackType.Pre)]
        public static void OnDrawUI()
        {
            // The window needs a loaded config. It draws nothing before EntryPoint has loaded one,
            // or if loading failed.
            if (_config == null) return;
            // Once the close button clears the flag, this method returns here on every later
            // frame, because nothing in this class sets the flag back to true.
            if (!_showConfigWindow) return;
            // ImGui.Begin returns false when the window is collapsed, and ImGui still requires a
            // matching End in that case. That is why End is called before the early return.
            if (!ImGui.Begin("Crowd Control Config", ref _showConfigWindow))
            {
                ImGui.End();
                return;
            }

            // ImGui edits the value through a ref, so it goes through a local. It is written back
            // to the config and saved only when the widget reports a change.
            bool enableLogging = _config.EnableLogging;
            if (ImGui.Checkbox("Enable Logging", ref enableLogging))
            {
                _config.EnableLogging = enableLogging;
                // Logging is switched on at once. The confirmation below is written after
                // enabling, so it actually reaches the log.
                Logger.SetEnabled(enableLogging);
                _config.Save();
                if (enableLogging)
                    Logger.LogInfo("RE2DotNet-CC: Logging enabled");
            }

            ImGui.Spacing();
            // Same local-copy pattern. Each frame in which dragging changes the value updates the
            // config, pushes the new limit to EnemySpawnManager and saves the file.
            int maxSpawnedEnemies = _config.MaxSpawnedEnemies;
            ImGui.Text("Max Spawned Enemies");
            // The slider limits the value to the range 1 to 25.
            if (ImGui.SliderInt("##MaxSpawnedEnemies", ref maxSpawnedEnemies, 1, 25))
            {
                _config.MaxSpawnedEnemies = maxSpawnedEnemies;
                EnemySpawnManager.SetMaxSpawnedEnemies(maxSpawnedEnemies);
                _config.Save();
            }

            // Toggling All Weapons changes which codes the menu shows. The next ready frame
            // resends visibility, because of the cache reset below.
            bool allWeapons = _config.AllWeapons;
            if (ImGui.Checkbox("All Weapons (ignore character)", ref allWeapons))
            {
                _config.AllWeapons = allWeapons;
                _config.Save();
                // Clearing these forces the menu visibility to be resent on the next ready frame;
                // the flag alone would stop at the unchanged-character check.
                _lastMenuAllWeapons = false;
                _lastMenuCharacterName = "";
            }

            // Only stored here. Effects read it through the AllowNoirCostume property.
            bool allowNoirCostume = _config.AllowNoirCostume;
            if (ImGui.Checkbox("Allow Noir Costume (Costume_A)", ref allowNoirCostume))
            {
                _config.AllowNoirCostume = allowNoirCostume;
                _config.Save();
            }

            ImGui.Spacing();
            // Both numbers are read from EnemySpawnManager on every frame, so the count follows
            // spawns and cleanup live.
            ImGui.Text($"Tracked Enemies: {EnemySpawnManager.GetSpawnedEnemyCount()}/{EnemySpawnManager.GetMaxSpawnedEnemies()}");

            // Pairs with the successful Begin above.
            ImGui.End();
        }
        
        // REFramework callback for rendering - applies FOV every frame
        [Callback(typeof(BeginRendering), CallbackType.Pre)]
        public static void OnPreBeginRendering()
        {
            // Runs before each render. Exceptions are swallowed, so a failing camera write cannot
            // break the frame.
            try
            {
                // Does nothing until EntryPoint has finished, and nothing after ExitPoint has
                // cleared the state.
                if (!_isInitialized || _gameState == null)
                    return;
                
                // Apply FOV every frame if active (must persist after animations)
                if (_gameState.IsFOVActive)
                {
                    // The FOV is written here while OnUpdateMotion's UpdateFOV keeps the effect's
                    // timer. Both branch on IsFOVActive, so once the effect ends neither of them
                    // touches the camera.
                    _gameState.ApplyFOV();
                }
                
                // Apply smooth camera height for scale effect (tiny only, not giant)
                if (_gameState.IsScaleActive && !_gameState.IsGiant)
                {
                    // Camera height is only adjusted while the tiny variant of the scale effect is
                    // active. The giant variant leaves the camera alone.
                    _gameState.ApplyCameraHeight();
                }

                // Try drawing nameplates via ImGui (simple text near NPCs)
                if (_config != null && _config.ShowNameplates)
                {
                    // The return ends the callback. Because this is the last step, the only thing
                    // skipped when the spawn count is at or above its limit is nameplate drawing.
                    if (EnemySpawnManager.IsAtOrAboveLimit())
                        return;
                    DrawNameplates(); // Enemy HP bars disabled
                }
            }
            catch
            {
                // Silently fail - don't spam logs every frame
            }
        }


        // Project a world position to screen coordinates using REFramework (via.math.worldPos2ScreenPos)
        // Returns null if conversion failed
        private static System.Numerics.Vector2? WorldToScreen(System.Numerics.Vector3 worldPos)
        {
            // Projects a world point with the camera's view and projection matrices and the ImGui
            // display size, using the engine's via.math.worldPos2ScreenPos. Any missing piece or
            // thrown exception yields null instead of a position.
            try
            {
                // Uses the current camera, or the main camera when there is no current one.
                // Without a camera there is nothing to project through.
                var camera = GetPrimaryCameraForNameplates();
                if (camera == null) return null;

                // Cast to ManagedObject to access Call method
                var cameraObj = camera as ManagedObject;
                // Call is only available on ManagedObject, so a camera wrapped in any other type
                // is treated as unavailable.
                if (cameraObj is null) return null;

                // get projection and view matrices
                var projection = cameraObj.Call("get_ProjectionMatrix");
                // Both matrices are fetched here but checked for null further down, after the size
                // has been built.
                var view = cameraObj.Call("get_ViewMatrix");

                // build a via.Size to receive the output
                object? size = null;
                try
                {
                    // The output size is ImGui's display size in pixels, so the result is in the
                    // same pixel space ImGui draws in. For example, a 1920x1080 display gives
                    // w=1920 and h=1080.
                    var io = ImGui.GetIO();
                    // create a new via.Size (value type)
                    size = REFrameworkNET.ValueType.New<via.Size>();
                    // via.Size is an engine value type. It can only be filled through the
                    // REFramework ValueType wrapper, either by its setters or by its fields.
                    if (size is not null)
                    {
                        // Try to use Call('set_w') first
                        if (size is REFrameworkNET.ValueType valueTypeSize)
                        {
                            try
                            {
                                // If either setter throws, the fallback writes the public fields w
                                // and h by .NET reflection, skipping any field that is not found.
                                // A failure there also gives null.
                                valueTypeSize.Call("set_w", io.DisplaySize.X);
                                valueTypeSize.Call("set_h", io.DisplaySize.Y);
                            }
                            catch
                            {
                                // Fallback: try setting fields via reflection
                                try
                                {
                                    var sizeType = size.GetType();
                                    var wField = sizeType.GetField("w");
                                    var hField = sizeType.GetField("h");
                                    if (wField != null)
                                        wField.SetValue(size, io.DisplaySize.X);
                                    if (hField != null)
                                        hField.SetValue(size, io.DisplaySize.Y);
                                }
                                catch
                                {
                                    return null;
                                }
                            }
                        }
                        else
                        {
                            // A size that is not a ValueType wrapper cannot be filled in, so
                            // projection is abandoned.
                            return null;
                        }
                    }
                }
                catch
                {
                    return null;
                }

                // Guards the case where ValueType.New returned null.
                if (size is null)
                    return null;

                // call via.math.worldPos2ScreenPos(worldPos, view, projection, size)
                if (projection is null || view is null)
                    return null;

                // The static math helper is looked up in the type database on every call.
                var mathType = API.GetTDB()?.FindType("via.math");
                if (mathType is null) return null;

                // The signature string must match the engine method exactly. Its argument order is
                // point, view matrix, projection matrix, size.
                var method = mathType.FindMethod("worldPos2ScreenPos(via.vec3, via.mat4, via.mat4, via.Size)");
                if (method is null) return null;
                // The engine vector is built field by field from the System.Numerics input.
                var vec = REFrameworkNET.ValueType.New<via.vec3>();
                vec.x = worldPos.X;
                vec.y = worldPos.Y;
                vec.z = worldPos.Z;

                // Static method, so the instance is null. View comes before projection, matching
                // the signature above.
                var invokeRet = method.Invoke(null, new object[] { vec, view, projection, size });
                // The raw invoke result can arrive in different wrapper shapes. It is normalized
                // first, and anything that is not a ValueType is treated as failure.
                var extracted = ExtractFromInvokeRet(invokeRet);
                var screenPos = extracted as REFrameworkNET.ValueType;
                if (screenPos is null) return null;
                // The screen X and Y are read through the vector's indexer at 0 and 1.
                // Convert.ToSingle then accepts whatever boxed numeric type comes back.
                var x = screenPos.Call("get_Item", 0);
                var y = screenPos.Call("get_Item", 1);
                if (x is null || y is null) return null;
                return new System.Numerics.Vector2(Convert.ToSingle(x), Convert.ToSingle(y));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Looks up the game's camera manager singleton. It returns the current camera first, falls
        /// back to the main camera, and gives null if the singleton is missing, both cameras are
        /// null, or a call throws.
        /// </summary>
        private static object? GetPrimaryCameraForNameplates()
        {
            try
            {
                var cameraManager = API.GetManagedSingleton("app.ropeway.CameraManager");
                if (cameraManager is ManagedObject cameraObj)
                {
                    var current = cameraObj.Call("get_CurrentCamera");
                    if (current is not null) return current;
                    var main = cameraObj.Call("get_MainCamera");
                    if (main is not null) return main;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static void DrawNameplates()
        {
            // Intentionally no-op.
        }

        // Normalize various invoke/return shapes from REFramework:
        // - If invokeRet is a ManagedObject or ValueType -> return it
        // - If invokeRet has a `Ptr` field (REFrameworkNET.Pointer wrapper) -> convert
        // - Otherwise return invokeRet as-is (caller may still try ToManagedObject)
        private static object? ExtractFromInvokeRet(object? invokeRet)
        {
            // Returns null for null input or on any exception, so callers only need a null check.
            try
            {
                if (invokeRet is null) return null;

                // Already the right types
                if (invokeRet is ManagedObject mo) return mo;
                // Results that are already usable wrappers pass through unchanged.
                if (invokeRet is REFrameworkNET.ValueType vt) return vt;

                // Common REFramework wrapper: Pointer with .Ptr
                var t = invokeRet.GetType();
                // If the wrapper exposes a Ptr field (nuint or IntPtr), use it
                var ptrField = t.GetField("Ptr", BindingFlags.Public | BindingFlags.Instance);
                // Reflection looks for a public instance field named Ptr on the wrapper type.
                // Types without one skip straight to returning the raw value.
                if (ptrField != null)
                {
                    var val = ptrField.GetValue(invokeRet);
                    if (val != null)
                    {
                        ulong native = 0;
                        // A native-sized unsigned or signed pointer is widened to a 64-bit
                        // address. Any other type goes through Convert.ToUInt64, and if that
                        // conversion fails the method returns null instead of falling through.
                        if (val is nuint nu) native = nu.ToUInt64();
                        else if (val is nint ni) native = (ulong)ni.ToInt64();
                        else
                        {
                            try { native = Convert.ToUInt64(val); } catch { return null; }
                        }
                        // An address of zero means there is no object. In that case, and when
                        // ToManagedObject yields null, the raw invoke result is returned.
                        if (native != 0)
                        {
                            var managed = REFrameworkNET.ManagedObject.ToManagedObject(native);
                            if (managed is not null) return managed;
                        }
                    }
                }

                // As a last resort return the raw invokeRet and let outer code attempt wrapping
                return invokeRet;
            }
            catch
            {
                // Any reflection or conversion error ends here as null.
                return null;
            }
        }
        
        // REFramework ExitPoint - called when plugin is unloaded
        [PluginExitPoint]
        public static void ExitPoint()
        {
            // Each teardown step has its own try, so a failure in one step is logged and the
            // remaining steps still run.
            try
            {
                Logger.LogInfo("RE2DotNet-CC: Plugin unloading...");
                // Cleared first, so the frame callbacks and HandleRequest stop before the
                // connection and state are torn down.
                _isInitialized = false;
                
                if (_connection != null)
                {
                    Logger.LogInfo("RE2DotNet-CC: Stopping connection...");
                    
                    try
                    {
                        // The handler is detached before Stop, so no new request reaches
                        // HandleRequest while the connection shuts down.
                        _connection.OnRequestReceived -= HandleRequest;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInfo($"RE2DotNet-CC: Error removing event handler - {ex.Message}");
                    }
                    
                    try
                    {
                        // Stop comes before Dispose. The errors of each are logged separately.
                        _connection.Stop();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInfo($"RE2DotNet-CC: Error stopping connection - {ex.Message}");
                    }
                    
                    try
                    {
                        _connection.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInfo($"RE2DotNet-CC: Error disposing connection - {ex.Message}");
                    }
                    
                    // Cleared even if Stop or Dispose threw, so per-frame code never sends through
                    // a disposed connection.
                    _connection = null;
                    Logger.LogInfo("RE2DotNet-CC: Connection stopped and disposed");
                }
                
                try
                {
                    // Removes all registered effects. A request that slipped past the flag would
                    // now find no handler.
                    _effects.Clear();
                }
                catch (Exception ex)
                {
                    Logger.LogInfo($"RE2DotNet-CC: Error clearing effects - {ex.Message}");
                }
                
                // Later frame callbacks see null state here and return at their guards.
                _gameState = null;
                
                Logger.LogInfo("RE2DotNet-CC: Plugin unloaded successfully");
            }
            catch (Exception ex)
            {
                Logger.LogError($"RE2DotNet-CC: Error during unload - {ex.Message}");
                Logger.LogError($"RE2DotNet-CC: Stack trace: {ex.StackTrace}");
            }
        }

        // Called every animation frame - tick active time-based effects here
        [Callback(typeof(UpdateMotion), CallbackType.Pre)]
        public static void OnUpdateMotion()
        {
            // Inactive until EntryPoint has finished and after ExitPoint starts.
            if (!_isInitialized)
                return;
                
            try
            {
                var now = DateTime.Now;
                // Seconds since the previous call, measured on the wall clock. For example, calls
                // 16 ms apart give dt = 0.016, which every timed effect below uses to count down.
                var dt = (float)(now - _lastUpdateTime).TotalSeconds;
                _lastUpdateTime = now;
                // GameState is refreshed before IsGameReady is read, so readiness and the effect
                // updates below reflect this frame.
                _gameState?.Update();

                // A local copy is taken for the null check. The enemy-effect blocks use this copy,
                // while the player-effect blocks reread the field and check it themselves.
                var gameState = _gameState;
                if (gameState is null) return;

                // A not-ready game counts as paused. That value goes into every Update call below,
                // so effect timers know when to hold.
                bool isGameReady = gameState.IsGameReady;
                bool isPaused = !isGameReady;
                if (isGameReady)
                {
                    // Spawn cleanup and menu syncing run only while the game is ready.
                    EnemySpawnManager.TickCleanup();
                    UpdateCharacterMenuVisibility(gameState);
                }
                // Logs only when the pause state changes, not on every paused frame.
                if (isPaused != _wasPaused)
                {
                    _wasPaused = isPaused;
                    if (isPaused)
                        Logger.LogInfo("RE2DotNet-CC: Game paused (menu/cutscene/loading)");
                    else
                        Logger.LogInfo("RE2DotNet-CC: Game resumed");
                }

                // The load check runs every frame, whether or not the game is ready.
                bool isLoading = IsLoadRequested();
                if (isLoading)
                {
                    // The latch makes this run once per load, even though the load stays detected
                    // for many frames.
                    if (!_loadCleanupTriggered)
                    {
                        Logger.LogInfo("RE2DotNet-CC: Load request detected, running cleanup");
                        // Asks the game to destroy tracked spawned enemies, then drops all
                        // tracking, so the limit count starts from zero after the load.
                        EnemySpawnManager.TryRequestDestroyAllTracked();
                        EnemySpawnManager.ClearAll();
                        _loadCleanupTriggered = true;
                    }
                }
                else
                {
                    // The latch is re-armed as soon as no load is detected, ready for the next
                    // one.
                    _loadCleanupTriggered = false;
                }

                // Update OHKO state every frame - runs every motion frame while active
                if (_gameState != null && _gameState.IsOneHitKO)
                {
                    // Check for pause/resume transitions
                    bool ohkoIsPaused, ohkoWasPausedNow;
                    // UpdateOHKO advances the timer by dt and returns whether the effect is still
                    // active. It also reports whether it is paused now and whether it resumed on
                    // this frame.
                    var ohkoStillActive = _gameState.UpdateOHKO(dt, isGameReady, out ohkoIsPaused, out ohkoWasPausedNow);
                    
                    if (_connection != null)
                    {
                        // Both identifiers are echoed in every response. An Id above zero means a
                        // Crowd Control request currently owns the effect.
                        var ohkoRequestId = _gameState.GetOHKORequestId();
                        var ohkoRequestID = _gameState.GetOHKORequestID();
                        
                        // Without an owning request there is nobody to notify, so no pause or
                        // resume messages go out.
                        if (ohkoRequestId > 0)
                        {
                            // A resume is checked first. A Paused response goes out only on the
                            // first paused frame, thanks to _ohkoWasPaused. For example, three
                            // paused frames followed by a resume send one Paused and then one
                            // Resumed.
                            if (ohkoWasPausedNow)
                            {
                                // Transition from paused to running
                                Logger.LogInfo($"RE2DotNet-CC: OHKO resumed, sending Resumed response for request ID: {ohkoRequestId}");
                                var resumedResponse = new CCResponse
                                {
                                    Id = ohkoRequestId,
                                    RequestID = ohkoRequestID,
                                    Status = (int)CCStatus.Resumed,
                                    Message = "OHKO effect resumed",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                // Sent fire-and-forget on the thread pool, so the frame is not
                                // blocked on the network. Send failures are not observed here.
                                _ = Task.Run(async () => await _connection.SendResponseAsync(resumedResponse));
                                _ohkoWasPaused = false;
                            }
                            else if (ohkoIsPaused && !_ohkoWasPaused)
                            {
                                // Transition from running to paused
                                Logger.LogInfo($"RE2DotNet-CC: OHKO paused, sending Pause response for request ID: {ohkoRequestId}");
                                var pausedResponse = new CCResponse
                                {
                                    Id = ohkoRequestId,
                                    RequestID = ohkoRequestID,
                                    Status = (int)CCStatus.Paused,
                                    Message = "OHKO effect paused",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(pausedResponse));
                                _ohkoWasPaused = true;
                            }
                            else if (!ohkoIsPaused)
                            {
                                // Reset paused flag when resumed
                                _ohkoWasPaused = false;
                            }
                        }
                    }
                    
                    // If OHKO ended, send Stopped response to Crowd Control
                    if (!ohkoStillActive && _connection != null)
                    {
                        // Once the effect has ended, Stopped is sent one time and the owning Id is
                        // reset to zero. That keeps later frames from sending it again.
                        var requestId = _gameState.GetOHKORequestId();
                        var requestID = _gameState.GetOHKORequestID();
                        if (requestId > 0)
                        {
                            Logger.LogInfo($"RE2DotNet-CC: OHKO expired, sending Stopped response for request ID: {requestId}");
                            var stoppedResponse = new CCResponse
                            {
                                Id = requestId,
                                RequestID = requestID,
                                Status = (int)CCStatus.Stopped,
                                Message = "OHKO effect ended",
                                TimeRemaining = 0,
                                ResponseType = (int)CCResponseType.Effect
                            };
                            _ = Task.Run(async () => await _connection.SendResponseAsync(stoppedResponse));
                            // Clearing the Id also stops the pause and resume branch above from
                            // reporting for this request.
                            _gameState.SetOHKORequestId(0, null);
                        }
                    }
                }

                // Update Invincibility state every frame - runs every motion frame while active
                if (_gameState != null && _gameState.IsInvulnerable)
                {
                    // Check for pause/resume transitions
                    bool invulIsPaused, invulWasPausedNow;
                    // Invincibility follows the same per-frame pattern as one-hit KO, with its own
                    // request identifiers and its own _invulWasPaused flag.
                    var invulStillActive = _gameState.UpdateInvincibility(dt, isGameReady, out invulIsPaused, out invulWasPausedNow);
                    
                    if (_connection != null)
                    {
                        var invulRequestId = _gameState.GetInvincibilityRequestId();
                        var invulRequestID = _gameState.GetInvincibilityRequestID();
                        
                        if (invulRequestId > 0)
                        {
                            if (invulWasPausedNow)
                            {
                                // Transition from paused to running
                                Logger.LogInfo($"RE2DotNet-CC: Invincibility resumed, sending Resumed response for request ID: {invulRequestId}");
                                var resumedResponse = new CCResponse
                                {
                                    Id = invulRequestId,
                                    RequestID = invulRequestID,
                                    Status = (int)CCStatus.Resumed,
                                    Message = "Invincibility effect resumed",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(resumedResponse));
                                _invulWasPaused = false;
                            }
                            else if (invulIsPaused && !_invulWasPaused)
                            {
                                // Transition from running to paused
                                Logger.LogInfo($"RE2DotNet-CC: Invincibility paused, sending Pause response for request ID: {invulRequestId}");
                                var pausedResponse = new CCResponse
                                {
                                    Id = invulRequestId,
                                    RequestID = invulRequestID,
                                    Status = (int)CCStatus.Paused,
                                    Message = "Invincibility effect paused",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(pausedResponse));
                                _invulWasPaused = true;
                            }
                            else if (!invulIsPaused)
                            {
                                // Reset paused flag when resumed
                                _invulWasPaused = false;
                            }
                        }
                    }
                    
                    // If Invincibility ended, send Stopped response to Crowd Control
                    if (!invulStillActive && _connection != null)
                    {
                        // Stopped is reported once, after which the owning Id is cleared.
                        var requestId = _gameState.GetInvincibilityRequestId();
                        var requestID = _gameState.GetInvincibilityRequestID();
                        if (requestId > 0)
                        {
                            Logger.LogInfo($"RE2DotNet-CC: Invincibility expired, sending Stopped response for request ID: {requestId}");
                            var stoppedResponse = new CCResponse
                            {
                                Id = requestId,
                                RequestID = requestID,
                                Status = (int)CCStatus.Stopped,
                                Message = "Invincibility effect ended",
                                TimeRemaining = 0,
                                ResponseType = (int)CCResponseType.Effect
                            };
                            _ = Task.Run(async () => await _connection.SendResponseAsync(stoppedResponse));
                            _gameState.SetInvincibilityRequestId(0, null);
                        }
                    }
                }

                // Update FOV state every frame - runs every motion frame while active
                if (_gameState != null && _gameState.IsFOVActive)
                {
                    // Check for pause/resume transitions
                    bool fovIsPaused, fovWasPausedNow;
                    // FOV follows the same pattern. UpdateFOV keeps the timer here, while the
                    // camera itself is rewritten in OnPreBeginRendering.
                    var fovStillActive = _gameState.UpdateFOV(dt, isGameReady, out fovIsPaused, out fovWasPausedNow);
                    
                    if (_connection != null)
                    {
                        var fovRequestId = _gameState.GetFOVRequestId();
                        var fovRequestID = _gameState.GetFOVRequestID();
                        
                        if (fovRequestId > 0)
                        {
                            if (fovWasPausedNow)
                            {
                                // Transition from paused to running
                                Logger.LogInfo($"RE2DotNet-CC: FOV effect resumed, sending Resumed response for request ID: {fovRequestId}");
                                var resumedResponse = new CCResponse
                                {
                                    Id = fovRequestId,
                                    RequestID = fovRequestID,
                                    Status = (int)CCStatus.Resumed,
                                    Message = "FOV effect resumed",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(resumedResponse));
                                _fovWasPaused = false;
                            }
                            else if (fovIsPaused && !_fovWasPaused)
                            {
                                // Transition from running to paused
                                Logger.LogInfo($"RE2DotNet-CC: FOV effect paused, sending Pause response for request ID: {fovRequestId}");
                                var pausedResponse = new CCResponse
                                {
                                    Id = fovRequestId,
                                    RequestID = fovRequestID,
                                    Status = (int)CCStatus.Paused,
                                    Message = "FOV effect paused",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(pausedResponse));
                                _fovWasPaused = true;
                            }
                            else if (!fovIsPaused)
                            {
                                // Reset paused flag when resumed
                                _fovWasPaused = false;
                            }
                        }
                    }
                    
                    // If FOV effect ended, send Stopped response to Crowd Control
                    if (!fovStillActive && _connection != null)
                    {
                        // On expiry, Stopped is sent and the FOV request Id is reset to zero.
                        var requestId = _gameState.GetFOVRequestId();
                        var requestID = _gameState.GetFOVRequestID();
                        if (requestId > 0)
                        {
                            Logger.LogInfo($"RE2DotNet-CC: FOV effect expired, sending Stopped response for request ID: {requestId}");
                            var stoppedResponse = new CCResponse
                            {
                                Id = requestId,
                                RequestID = requestID,
                                Status = (int)CCStatus.Stopped,
                                Message = "FOV effect ended",
                                TimeRemaining = 0,
                                ResponseType = (int)CCResponseType.Effect
                            };
                            _ = Task.Run(async () => await _connection.SendResponseAsync(stoppedResponse));
                            _gameState.SetFOVRequestId(0, null);
                        }
                    }
                }

                // Update scale effect (Giant/Tiny) every frame
                if (_gameState != null && _gameState.IsScaleActive)
                {
                    // Check for pause/resume transitions
                    bool scaleIsPaused, scaleWasPausedNow;
                    // The giant and tiny player scale effects share one timer and one request
                    // slot, and follow the same pause and stop reporting.
                    var scaleStillActive = _gameState.UpdateScale(dt, isGameReady, out scaleIsPaused, out scaleWasPausedNow);
                    
                    if (_connection != null)
                    {
                        var scaleRequestId = _gameState.GetScaleRequestId();
                        var scaleRequestID = _gameState.GetScaleRequestID();
                        
                        if (scaleRequestId > 0)
                        {
                            if (scaleWasPausedNow)
                            {
                                // Transition from paused to running
                                Logger.LogInfo($"RE2DotNet-CC: Scale effect resumed, sending Resumed response for request ID: {scaleRequestId}");
                                var resumedResponse = new CCResponse
                                {
                                    Id = scaleRequestId,
                                    RequestID = scaleRequestID,
                                    Status = (int)CCStatus.Resumed,
                                    Message = "Scale effect resumed",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(resumedResponse));
                                _scaleWasPaused = false;
                            }
                            else if (scaleIsPaused && !_scaleWasPaused)
                            {
                                // Transition from running to paused
                                Logger.LogInfo($"RE2DotNet-CC: Scale effect paused, sending Pause response for request ID: {scaleRequestId}");
                                var pausedResponse = new CCResponse
                                {
                                    Id = scaleRequestId,
                                    RequestID = scaleRequestID,
                                    Status = (int)CCStatus.Paused,
                                    Message = "Scale effect paused",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(pausedResponse));
                                _scaleWasPaused = true;
                            }
                            else if (!scaleIsPaused)
                            {
                                // Reset paused flag when resumed
                                _scaleWasPaused = false;
                            }
                        }
                    }
                    
                    // If Scale effect ended, send Stopped response to Crowd Control
                    if (!scaleStillActive && _connection != null)
                    {
                        // Stopped is sent once when the scale effect ends, then the slot is
                        // cleared.
                        var requestId = _gameState.GetScaleRequestId();
                        var requestID = _gameState.GetScaleRequestID();
                        if (requestId > 0)
                        {
                            Logger.LogInfo($"RE2DotNet-CC: Scale effect expired, sending Stopped response for request ID: {requestId}");
                            var stoppedResponse = new CCResponse
                            {
                                Id = requestId,
                                RequestID = requestID,
                                Status = (int)CCStatus.Stopped,
                                Message = "Scale effect ended",
                                TimeRemaining = 0,
                                ResponseType = (int)CCResponseType.Effect
                            };
                            _ = Task.Run(async () => await _connection.SendResponseAsync(stoppedResponse));
                            _gameState.SetScaleRequestId(0, null);
                        }
                    }
                }

                // Update Speed state every frame - runs every motion frame while active
                if (_gameState != null && _gameState.IsSpeedActive)
                {
                    // Check for pause/resume transitions
                    bool speedIsPaused, speedWasPausedNow;
                    // Same pattern for speed. Its Stopped branch below can return early and skip
                    // the enemy blocks.
                    var speedStillActive = _gameState.UpdateSpeed(dt, isGameReady, out speedIsPaused, out speedWasPausedNow);
                    
                    if (_connection != null)
                    {
                        // Speed uses its own request identifiers and its own _speedWasPaused flag,
                        // with the same transitions as the blocks above.
                        var speedRequestId = _gameState.GetSpeedRequestId();
                        var speedRequestID = _gameState.GetSpeedRequestID();
                        
                        if (speedRequestId > 0)
                        {
                            if (speedWasPausedNow)
                            {
                                // Transition from paused to running
                                Logger.LogInfo($"RE2DotNet-CC: Speed effect resumed, sending Resumed response for request ID: {speedRequestId}");
                                var resumedResponse = new CCResponse
                                {
                                    Id = speedRequestId,
                                    RequestID = speedRequestID,
                                    Status = (int)CCStatus.Resumed,
                                    Message = "Speed effect resumed",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(resumedResponse));
                                _speedWasPaused = false;
                            }
                            else if (speedIsPaused && !_speedWasPaused)
                            {
                                // Transition from running to paused
                                Logger.LogInfo($"RE2DotNet-CC: Speed effect paused, sending Pause response for request ID: {speedRequestId}");
                                var pausedResponse = new CCResponse
                                {
                                    Id = speedRequestId,
                                    RequestID = speedRequestID,
                                    Status = (int)CCStatus.Paused,
                                    Message = "Speed effect paused",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(pausedResponse));
                                _speedWasPaused = true;
                            }
                            else if (!speedIsPaused)
                            {
                                // Reset paused flag when resumed
                                _speedWasPaused = false;
                            }
                        }
                    }
                    
                    // If Speed effect ended, send Stopped response to Crowd Control
                    if (!speedStillActive)
                    {
                        // The connection is captured in a local, so the lambda sends through the
                        // instance seen now even if the field changes later.
                        var connection = _connection;
                        if (connection == null)
                            return;
                        var requestId = _gameState.GetSpeedRequestId();
                        var requestID = _gameState.GetSpeedRequestID();
                        if (requestId > 0)
                        {
                            Logger.LogInfo($"RE2DotNet-CC: Speed effect expired, sending Stopped response for request ID: {requestId}");
                            var stoppedResponse = new CCResponse
                            {
                                Id = requestId,
                                RequestID = requestID,
                                Status = (int)CCStatus.Stopped,
                                Message = "Speed effect ended",
                                TimeRemaining = 0,
                                ResponseType = (int)CCResponseType.Effect
                            };
                            _ = Task.Run(async () => await connection.SendResponseAsync(stoppedResponse));
                            // Clearing the Id keeps the speed effect from reporting Stopped a
                            // second time.
                            _gameState.SetSpeedRequestId(0, null);
                        }
                    }
                }

                // Update Enemy Size effect (GiantEnemies/TinyEnemies) every frame
                if (gameState.IsEnemySizeActive)
                {
                    // Unlike the player effects, these enemy blocks keep no paused flag. Pause and
                    // resume responses follow exactly what UpdateEnemySize reports through its out
                    // values, and both identifiers must be present.
                    var enemySizeStillActive = gameState.UpdateEnemySize(dt, isGameReady, out var enemySizeIsPaused, out var wasPausedNow);
                    
                    if (_connection != null)
                    {
                        var requestId = gameState.GetEnemySizeRequestId();
                        var requestID = gameState.GetEnemySizeRequestID();
                        
                        // Both the numeric Id and a non-null RequestID are required before any
                        // response is built.
                        if (requestId > 0 && requestID != null)
                        {
                            if (wasPausedNow)
                            {
                                // Transition from paused to running
                                var resumedResponse = new CCResponse
                                {
                                    Id = requestId,
                                    RequestID = requestID,
                                    Status = (int)CCStatus.Resumed,
                                    Message = "Enemy size effect resumed",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(resumedResponse));
                            }
                            else if (enemySizeIsPaused)
                            {
                                // Transition from running to paused
                                var pausedResponse = new CCResponse
                                {
                                    Id = requestId,
                                    RequestID = requestID,
                                    Status = (int)CCStatus.Paused,
                                    Message = "Enemy size effect paused",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(pausedResponse));
                            }
                        }
                        
                        // The Stopped check sits inside the connection check. Without a
                        // connection, the enemy-size request Id is not cleared.
                        if (!enemySizeStillActive)
                        {
                            // Send stopped response when effect ends
                            var stoppedRequestId = gameState.GetEnemySizeRequestId();
                            var stoppedRequestID = gameState.GetEnemySizeRequestID();
                            if (stoppedRequestId > 0 && stoppedRequestID != null)
                            {
                                var stoppedResponse = new CCResponse
                                {
                                    Id = stoppedRequestId,
                                    RequestID = stoppedRequestID,
                                    Status = (int)CCStatus.Stopped,
                                    Message = "Enemy size effect stopped",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(stoppedResponse));
                                // Reset so the Stopped response goes out only once for this
                                // request.
                                gameState.SetEnemySizeRequestId(0, null);
                            }
                        }
                    }
                }

                // Update Enemy Speed effect (FastEnemies/SlowEnemies) every frame
                if (gameState.IsEnemySpeedActive)
                {
                    // Enemy speed mirrors enemy size: the same preconditions, the same reporting,
                    // and its own request slot.
                    var enemySpeedStillActive = gameState.UpdateEnemySpeed(dt, isGameReady, out var enemySpeedIsPaused, out var wasPausedNow);
                    
                    if (_connection != null)
                    {
                        var requestId = gameState.GetEnemySpeedRequestId();
                        var requestID = gameState.GetEnemySpeedRequestID();
                        
                        if (requestId > 0 && requestID != null)
                        {
                            if (wasPausedNow)
                            {
                                // Transition from paused to running
                                var resumedResponse = new CCResponse
                                {
                                    Id = requestId,
                                    RequestID = requestID,
                                    Status = (int)CCStatus.Resumed,
                                    Message = "Enemy speed effect resumed",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(resumedResponse));
                            }
                            else if (enemySpeedIsPaused)
                            {
                                // Transition from running to paused
                                var pausedResponse = new CCResponse
                                {
                                    Id = requestId,
                                    RequestID = requestID,
                                    Status = (int)CCStatus.Paused,
                                    Message = "Enemy speed effect paused",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(pausedResponse));
                            }
                        }
                        
                        if (!enemySpeedStillActive)
                        {
                            // Send stopped response when effect ends
                            var stoppedRequestId = gameState.GetEnemySpeedRequestId();
                            var stoppedRequestID = gameState.GetEnemySpeedRequestID();
                            if (stoppedRequestId > 0 && stoppedRequestID != null)
                            {
                                var stoppedResponse = new CCResponse
                                {
                                    Id = stoppedRequestId,
                                    RequestID = stoppedRequestID,
                                    Status = (int)CCStatus.Stopped,
                                    Message = "Enemy speed effect stopped",
                                    TimeRemaining = 0,
                                    ResponseType = (int)CCResponseType.Effect
                                };
                                _ = Task.Run(async () => await _connection.SendResponseAsync(stoppedResponse));
                                // Reset so the Stopped response goes out only once for this
                                // request.
                                gameState.SetEnemySpeedRequestId(0, null);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - don't spam logs every frame
            }
        }

        /// <summary>
        /// Detects loading by probing the current scene for two GUI behaviour types. It returns
        /// true if any Loading5secBehavior reports that it is busy, or if any LoadBehavior has
        /// IsLoaded or KeepRequest set. A missing singleton, scene or type, or any exception, gives
        /// false.
        /// </summary>
        private static bool IsLoadRequested()
        {
            try
            {
                var sceneManager = API.GetNativeSingleton("via.SceneManager");
                if (sceneManager is null) return false;
                var currentScene = sceneManager.Call("get_CurrentScene") as ManagedObject;
                if (currentScene is null) return false;

                var tdb = API.GetTDB();
                var loading5secType = tdb?.FindType("app.ropeway.gui.Loading5secBehavior");
                if (loading5secType is not null)
                {
                    // findComponents takes the type definition. Its result may be an array or
                    // another enumerable, and AnyComponent handles both.
                    var loading5secComponents = currentScene.Call("findComponents", new object[] { loading5secType });
                    if (AnyComponent(loading5secComponents, component =>
                    {
                        if (component is ManagedObject mo)
                        {
                            var tdef = mo.GetTypeDefinition();
                            // The method's presence is checked through the type definition before
                            // calling it, so components that lack it simply count as not busy.
                            if (tdef?.FindMethod("isBusyLoading5sec") is not null)
                            {
                                var busyObj = mo.Call("isBusyLoading5sec");
                                if (busyObj is not null)
                                    return Convert.ToBoolean(busyObj);
                            }
                        }
                        return false;
                    })) return true;
                }

                var loadBehaviorType = tdb?.FindType("app.ropeway.gui.LoadBehavior");
                if (loadBehaviorType is not null)
                {
                    var loadBehaviorComponents = currentScene.Call("findComponents", new object[] { loadBehaviorType });
                    if (AnyComponent(loadBehaviorComponents, component =>
                    {
                        if (component is not ManagedObject mo) return false;
                        var tdef = mo.GetTypeDefinition();
                        // Each field is looked up before it is read, and a null value counts as
                        // false.
                        if (tdef?.FindField("IsLoaded") is not null)
                        {
                            var isLoadedObj = mo.GetField("IsLoaded");
                            if (isLoadedObj is not null && Convert.ToBoolean(isLoadedObj))
                                return true;
                        }
                        if (tdef?.FindField("KeepRequest") is not null)
                        {
                            var keepRequestObj = mo.GetField("KeepRequest");
                            if (keepRequestObj is not null && Convert.ToBoolean(keepRequestObj))
                                return true;
                        }
                        return false;
                    })) return true;
                }
            }
            catch
            {
            }
            // Reached when neither probe matched, or when a probe threw.
            return false;
        }

        /// <summary>
        /// Returns true at the first non-null item the predicate accepts. Null items are skipped,
        /// and input that is neither an array nor enumerable gives false.
        /// </summary>
        private static bool AnyComponent(object components, Func<object, bool> predicate)
        {
            if (components is null) return false;
            if (components is System.Array array)
            {
                foreach (var item in array)
                    if (item is not null && predicate(item))
                        return true;
                return false;
            }
            if (components is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                    if (item is not null && predicate(item))
                        return true;
            }
            return false;
        }
        
        /// <summary>
        /// Fills _effects once at startup. The lazily cached code sets are built from its keys, so
        /// every code the menu logic relies on must be registered here first.
        /// </summary>
        private static void RegisterEffects()
        {
            RegisterEffect(new HealEffect());
            RegisterEffect(new HurtEffect());
            RegisterEffect(new KillEffect());
            RegisterEffect(new OneHPEffect());
            RegisterEffect(new OHKOEffect());
            RegisterEffect(new FullHealEffect());
            RegisterEffect(new InvincibilityEffect());
            RegisterEffect(new PoisonEffect());
            RegisterEffect(new CurePoisonEffect());
            RegisterEffect(new HealStatusEffect());
            RegisterEffect(new BurnEffect());
            RegisterEffect(new CureBurnEffect());
            RegisterEffect(new WideCameraEffect());
            RegisterEffect(new NarrowCameraEffect());
            RegisterEffect(new GiantPlayerEffect());
            RegisterEffect(new TinyPlayerEffect());
            RegisterEffect(new FastSpeedEffect());
            RegisterEffect(new SlowSpeedEffect());
            RegisterEffect(new HyperSpeedEffect());
            RegisterEffect(new EnemyDamageEffect());
            RegisterEffect(new EnemyHealEffect());
            RegisterEffect(new EnemyOneHPEffect());
            RegisterEffect(new EnemyFullHealEffect());
            RegisterEffect(new EnemyGiantEffect());
            RegisterEffect(new EnemyTinyEffect());
            RegisterEffect(new EnemyFastSpeedEffect());
            RegisterEffect(new EnemySlowSpeedEffect());
            RegisterEffect(new EmptyAmmoEffect());
            RegisterEffect(new FillAmmoEffect());
            RegisterEffect(new UnequipWeaponEffect());
            RegisterEffect(new TakeAmmoEffect());
            RegisterEffect(new TakeWeaponEffect());
            RegisterEffect(new TakeHealingEffect());
            RegisterEffect(new UpgradeHealingItemsEffect());
            RegisterEffect(new DowngradeHealingItemsEffect());
            // Each accessory code becomes a lowercase effect code. For example, "Ac0010" is
            // registered as "accessory_ac0010", and the original casing is passed to the effect.
            var accessoryCodes = new[]
            {
                "Ac0010", "Ac0011", "Ac0012", "Ac0013", "Ac0014", "Ac0015", "Ac0016",
                "Ac0017", "Ac0018", "Ac0019", "Ac0020", "Ac0021", "Ac0022", "Ac0030", "Ac0032"
            };
            foreach (var code in accessoryCodes)
                RegisterEffect(new AccessoryEffect($"accessory_{code.ToLowerInvariant()}", code));
            RegisterEffect(new SpawnCostumeEffect());
            // Each filter name becomes a "filter_" code, so "noir" registers "filter_noir".
            var postEffectCodes = new[] { "noir" };
            foreach (var code in postEffectCodes)
                RegisterEffect(new PostEffectFilterEffect($"filter_{code.ToLowerInvariant()}", code));
            RegisterEffect(new GiveWeapMatildaEffect());
            RegisterEffect(new GiveWeapM19Effect());
            RegisterEffect(new GiveWeapJmbEffect());
            RegisterEffect(new GiveWeapQuickEffect());
            RegisterEffect(new GiveWeapMupEffect());
            RegisterEffect(new GiveWeapBroomEffect());
            RegisterEffect(new GiveWeapSls60Effect());
            RegisterEffect(new GiveWeapW870Effect());
            RegisterEffect(new GiveWeapMq11Effect());
            RegisterEffect(new GiveWeapLe5Effect());
            RegisterEffect(new GiveWeapLightningEffect());
            RegisterEffect(new GiveWeapEmfEffect());
            RegisterEffect(new GiveWeapGm79Effect());
            RegisterEffect(new GiveWeapFlameEffect());
            RegisterEffect(new GiveWeapSparkEffect());
            RegisterEffect(new GiveWeapAtm4Effect());
            RegisterEffect(new GiveWeapKnifeEffect());
            RegisterEffect(new GiveWeapAntitankEffect());
            RegisterEffect(new GiveWeapGrenageEffect());
            RegisterEffect(new GiveWeapFlashEffect());
            // One generic ammo effect is registered per ammo code. The menu strips "giveammo_"
            // from the code and matches the rest against the character ammo lists.
            RegisterEffect(new GiveAmmoEffect("giveammo_handgun"));
            RegisterEffect(new GiveAmmoEffect("giveammo_shotgun"));
            RegisterEffect(new GiveAmmoEffect("giveammo_submachine"));
            RegisterEffect(new GiveAmmoEffect("giveammo_mag"));
            RegisterEffect(new GiveAmmoEffect("giveammo_acid"));
            RegisterEffect(new GiveAmmoEffect("giveammo_flame"));
            RegisterEffect(new GiveAmmoEffect("giveammo_needle"));
            RegisterEffect(new GiveAmmoEffect("giveammo_fuel"));
            RegisterEffect(new GiveAmmoEffect("giveammo_large"));
            RegisterEffect(new GiveAmmoEffect("giveammo_slshigh"));
            RegisterEffect(new GiveAmmoEffect("giveammo_ink"));
            RegisterEffect(new GiveAmmoEffect("giveammo_board"));
            RegisterEffect(new GiveHealHerbgEffect());
            RegisterEffect(new GiveHealHerbbEffect());
            RegisterEffect(new GiveHealHerbrEffect());
            RegisterEffect(new GiveHealHerbggEffect());
            RegisterEffect(new GiveHealHerbgbEffect());
            RegisterEffect(new GiveHealHerbgrEffect());
            RegisterEffect(new GiveHealSprayEffect());
            RegisterEffect(new GiveHealHerbgrbEffect());
            // One spawn effect per enemy code. Their shared "spawn_" prefix is what
            // GetEnemyEffectCodes collects.
            var enemyCodes = new[]
            {
                "spawn_em0000", "spawn_em0100", "spawn_em0200", "spawn_em3000", "spawn_em4000",
                "spawn_em5000", "spawn_em6000", "spawn_em6300", "spawn_em7000", "spawn_em7300", "spawn_em9000"
            };
            foreach (var code in enemyCodes)
                RegisterEffect(new SpawnEnemyEffect(code));
        }
        
        /// <summary>
        /// The indexer overwrites, so a repeated code replaces the earlier effect instead of
        /// throwing.
        /// </summary>
        private static void RegisterEffect(IEffect effect)
        {
            _effects[effect.Code] = effect;
            Logger.LogInfo($"RE2DotNet-CC: Registered effect '{effect.Code}'");
        }

        /// <summary>
        /// Sends which effect codes Crowd Control should show for the current character. Each
        /// update first marks every code visible and then marks the chosen codes hidden. Sends are
        /// skipped while the character and name are unchanged.
        /// </summary>
        private static void UpdateCharacterMenuVisibility(GameState gameState)
        {
            // Nothing is sent while disconnected, and the cache is left as it is. The first ready
            // frame after connecting sends an update as long as the character differs from the
            // cached one.
            if (_connection is null || !_connection.IsConnected)
                return;

            // bodyId is only used in log lines. The choice of codes depends on the name alone.
            var characterName = gameState.GetPlayerCharacterNameWithId(out var bodyId);
            var currentCharacter = characterName switch
            {
                "Leon" => PlayerCharacter.Leon,
                "Claire" => PlayerCharacter.Claire,
                "Ada" => PlayerCharacter.Ada,
                "Sherry" => PlayerCharacter.Sherry,
                _ => PlayerCharacter.Unknown
            };

            // Both are compared because different unmatched names all map to Unknown. Switching
            // from one unmatched name to another still causes a resend.
            if (currentCharacter == _lastMenuCharacter && characterName == _lastMenuCharacterName)
                return;

            // For Sherry, everything outside the allowed set is hidden. For example,
            // "giveweap_matilda" is hidden while "accessory_ac0010" stays shown.
            if (currentCharacter == PlayerCharacter.Sherry)
            {
                var sherryAllowed = GetSherryAllowedCodes();
                var sherryEffects = _effects.Keys.ToList();
                var sherryHide = sherryEffects.Where(code => !sherryAllowed.Contains(code)).ToList();
                
                var sherryBodyId = string.IsNullOrEmpty(bodyId) ? "unknown" : bodyId;
                Logger.LogInfo($"RE2DotNet-CC: Character detected: {characterName} ({sherryBodyId}) (menu uses this)");
                Logger.LogInfo($"RE2DotNet-CC: Menu visibility update (Sherry) - show all, hide {sherryHide.Count}");
                // The show-all send starts before the hide send. Both are fire-and-forget.
                _ = _connection.SendMenuVisibilityAsync(sherryEffects, true);
                _ = _connection.SendMenuVisibilityAsync(sherryHide, false);
                _lastMenuCharacter = currentCharacter;
                _lastMenuCharacterName = characterName;
                // Reset so that switching later to another character with All Weapons on sends the
                // all-weapons variant again.
                _lastMenuAllWeapons = false;
                return;
            }

            var weaponCodes = GetWeaponEffectCodes();
            var ammoCodes = GetAmmoEffectCodes();
            var spawnCodes = GetEnemyEffectCodes();
            var costumeCodes = GetCostumeEffectCodes();
            // Spawns are allowed when the config says always, or for any character other than
            // Sherry. Weapon manipulation is also tied to Sherry, and costume swaps are allowed
            // only for Leon and Claire.
            var allowSpawns = (_config?.AlwaysAllowSpawns ?? false) || currentCharacter != PlayerCharacter.Sherry;
            var allowWeaponManip = currentCharacter != PlayerCharacter.Sherry;
            var allowCostumeSwap = currentCharacter == PlayerCharacter.Leon
                || currentCharacter == PlayerCharacter.Claire;

            // All Weapons mode shows every registered effect for every character except Sherry.
            // Only costume codes can still be hidden.
            if ((_config?.AllWeapons ?? false) && currentCharacter != PlayerCharacter.Sherry)
            {
                // Skips the resend when this exact variant was already sent for the same character
                // and name.
                if (_lastMenuAllWeapons && currentCharacter == _lastMenuCharacter && characterName == _lastMenuCharacterName)
                    return;
                Logger.LogInfo("RE2DotNet-CC: AllWeapons enabled - showing all effects");
                var allWeaponsEffects = _effects.Keys.ToList();
                _ = _connection.SendMenuVisibilityAsync(allWeaponsEffects, true);
                // Costume codes stay hidden for Ada and Unknown, even in All Weapons mode.
                if (!allowCostumeSwap)
                    _ = _connection.SendMenuVisibilityAsync(costumeCodes, false);
                _lastMenuAllWeapons = true;
                _lastMenuCharacter = currentCharacter;
                _lastMenuCharacterName = characterName;
                return;
            }
            else if (_lastMenuAllWeapons)
            {
                // Leaving All Weapons mode clears the flag, so turning it back on sends the
                // variant again.
                _lastMenuAllWeapons = false;
            }

            var allowed = new List<string>();
            var hide = new List<string>();

            // Each weapon code is shown only if its suffix is in the current character's weapon
            // list. For example, "giveweap_w870" is checked as "w870".
            foreach (var code in weaponCodes)
            {
                var suffix = code.Substring("giveweap_".Length);
                // This code's suffix differs from its weapon-list entry, so "giveweap_grenage" is
                // looked up as "grenade".
                if (suffix == "grenage")
                    suffix = "grenade";

                // Ada and Unknown match no list, so every weapon code is hidden for them.
                var shouldShow = currentCharacter switch
                {
                    PlayerCharacter.Leon => ItemData.LeonWeapons.Contains(suffix),
                    PlayerCharacter.Claire => ItemData.ClaireWeapons.Contains(suffix),
                    _ => false
                };

                if (shouldShow)
                    allowed.Add(code);
                else
                    hide.Add(code);
            }

            // Same rule for ammo. For example, "giveammo_handgun" is checked as "handgun" against
            // the character's ammo list.
            foreach (var code in ammoCodes)
            {
                var suffix = code.Substring("giveammo_".Length);
                var shouldShow = currentCharacter switch
                {
                    PlayerCharacter.Leon => ItemData.LeonAmmo.Contains(suffix),
                    PlayerCharacter.Claire => ItemData.ClaireAmmo.Contains(suffix),
                    _ => false
                };

                if (shouldShow)
                    allowed.Add(code);
                else
                    hide.Add(code);
            }

            var weaponManipulationCodes = GetWeaponManipulationCodes();
            if (allowWeaponManip)
                allowed.AddRange(weaponManipulationCodes);
            else
                hide.AddRange(weaponManipulationCodes);

            if (allowSpawns)
                allowed.AddRange(spawnCodes);
            else
                hide.AddRange(spawnCodes);

            if (allowCostumeSwap)
                allowed.AddRange(costumeCodes);
            else
                hide.AddRange(costumeCodes);

            // Collected into a case-insensitive set, so a code added to the hide list twice is
            // sent only once.
            var hiddenCodes = new HashSet<string>(hide, StringComparer.OrdinalIgnoreCase);
            var allEffects = _effects.Keys.ToList();
            var shownBodyId = string.IsNullOrEmpty(bodyId) ? "unknown" : bodyId;
            Logger.LogInfo($"RE2DotNet-CC: Character detected: {characterName} ({shownBodyId}) (menu uses this)");
            Logger.LogInfo($"RE2DotNet-CC: Menu visibility update - show all, hide {hiddenCodes.Count}");
            // Everything is shown first, then the hidden set is sent, so codes on neither list
            // remain visible.
            _ = _connection.SendMenuVisibilityAsync(allEffects, true);
            _ = _connection.SendMenuVisibilityAsync(hiddenCodes.ToList(), false);
            _lastMenuCharacter = currentCharacter;
            _lastMenuCharacterName = characterName;
        }

        /// <summary>
        /// Builds Sherry's allowed set: every registered "accessory_" code plus seven fixed codes.
        /// Names in the set that match no registered effect have no effect, because the hide list
        /// is built from registered keys.
        /// </summary>
        private static HashSet<string> GetSherryAllowedCodes()
        {
            var allowed = new HashSet<string>(
                _effects.Keys.Where(code => code.StartsWith("accessory_", StringComparison.OrdinalIgnoreCase)),
                StringComparer.OrdinalIgnoreCase);
            allowed.UnionWith(new[] { "fast", "slow", "hyper", "wide", "narrow", "giant", "tiny" });
            return allowed;
        }

        /// <summary>
        /// Read by effects to see whether the All Weapons option is on; false before the config
        /// loads.
        /// </summary>
        public static bool AllowAllWeapons => _config?.AllWeapons ?? false;
        /// <summary>
        /// Checked by effects at run time. The config override wins; otherwise any name except
        /// Sherry, compared case-insensitively, allows spawns.
        /// </summary>
        public static bool AllowEnemySpawns(GameState gameState)
        {
            if (_config?.AlwaysAllowSpawns ?? false)
                return true;
            var characterName = gameState.GetPlayerCharacterNameWithId(out var _);
            return !string.Equals(characterName, "Sherry", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Allows weapon manipulation for every character name except Sherry, compared
        /// case-insensitively.
        /// </summary>
        public static bool AllowWeaponManipulation(GameState gameState)
        {
            var characterName = gameState.GetPlayerCharacterNameWithId(out var _);
            return !string.Equals(characterName, "Sherry", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Costume swaps are allowed only for Leon or Claire. These name checks ignore case, while
        /// the menu's character match is case-sensitive.
        /// </summary>
        public static bool AllowCostumeSwap(GameState gameState)
        {
            var characterName = gameState.GetPlayerCharacterNameWithId(out var _);
            return string.Equals(characterName, "Leon", StringComparison.OrdinalIgnoreCase)
                || string.Equals(characterName, "Claire", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Reflects the Noir costume checkbox; false before the config loads.
        /// </summary>
        public static bool AllowNoirCostume => _config?.AllowNoirCostume ?? false;

        /// <summary>
        /// Built once from the registered keys whose names start with "giveweap_", ignoring case,
        /// then cached.
        /// </summary>
        private static HashSet<string> GetWeaponEffectCodes()
        {
            if (_weaponEffectCodes is not null) return _weaponEffectCodes;
            _weaponEffectCodes = _effects.Keys
                .Where(code => code.StartsWith("giveweap_", StringComparison.OrdinalIgnoreCase))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return _weaponEffectCodes;
        }

        /// <summary>
        /// Keeps only ammo codes whose suffix appears in Leon's or Claire's list. For example,
        /// "giveammo_ink" is kept only if "ink" is in one of them. Codes left out here are neither
        /// allowed nor hidden by the menu update, so they stay visible.
        /// </summary>
        private static HashSet<string> GetAmmoEffectCodes()
        {
            if (_ammoEffectCodes is not null) return _ammoEffectCodes;
            var characterAmmo = new HashSet<string>(ItemData.LeonAmmo, StringComparer.OrdinalIgnoreCase);
            characterAmmo.UnionWith(ItemData.ClaireAmmo);
            _ammoEffectCodes = _effects.Keys
                .Where(code => code.StartsWith("giveammo_", StringComparison.OrdinalIgnoreCase))
                .Where(code => characterAmmo.Contains(code.Substring("giveammo_".Length)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return _ammoEffectCodes;
        }
        /// <summary>
        /// Fixed codes that change the player's weapons or ammo. The menu shows or hides them as
        /// one group.
        /// </summary>
        private static HashSet<string> GetWeaponManipulationCodes()
        {
            if (_weaponManipulationCodes is not null) return _weaponManipulationCodes;
            _weaponManipulationCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "emptyweap",
                "fillweap",
                "takeammo",
                "takeweap",
                "unequipweap"
            };
            return _weaponManipulationCodes;
        }

        /// <summary>
        /// Every registered code starting with "spawn_", ignoring case, then cached.
        /// </summary>
        private static HashSet<string> GetEnemyEffectCodes()
        {
            if (_enemyEffectCodes is not null) return _enemyEffectCodes;
            _enemyEffectCodes = _effects.Keys
                .Where(code => code.StartsWith("spawn_", StringComparison.OrdinalIgnoreCase))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return _enemyEffectCodes;
        }

        /// <summary>
        /// Single-entry set, so the costume code can be shown or hidden with the same AddRange
        /// calls as the other groups.
        /// </summary>
        private static HashSet<string> GetCostumeEffectCodes()
        {
            if (_costumeEffectCodes is not null) return _costumeEffectCodes;
            _costumeEffectCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "spawn_costume"
            };
            return _costumeEffectCodes;
        }
        
        /// <summary>
        /// Handles each request raised by the connection. It looks up the effect by code, runs it
        /// with an eight-second limit, turns the resulting status into a message and sends one
        /// response that echoes the request's identifiers. It is async void because it is an event
        /// handler, which is why errors inside the try are caught and reported rather than thrown.
        /// </summary>
        private static async void HandleRequest(CCRequest request)
        {
            // Requests that arrive before startup finishes, or after unload begins, are dropped
            // without any response.
            if (!_isInitialized)
                return;

            Logger.LogInfo($"RE2DotNet-CC: Received effect '{request.Code}' (ID: {request.Id}, Duration: {request.Duration}ms)");

            // When the state is missing but the connection exists, the caller gets a Retry
            // response.
            if (_connection is null || _gameState is null)
            {
                Logger.LogError("RE2DotNet-CC: Cannot handle request - plugin not initialized");
                if (_connection is not null)
                    await SendResponseAsync(_connection, request, (int)EffectStatus.Retry, "Plugin not initialized");
                return;
            }

            var acquired = false;
            try
            {
                // The lookup is case-sensitive. An unknown code is logged together with the full
                // registered list and answered as Failed, which SendResponseAsync turns into
                // Retry.
                if (!_effects.TryGetValue(request.Code, out var effect))
                {
                    Logger.LogInfo($"RE2DotNet-CC: ⚠️ UNKNOWN EFFECT CODE: '{request.Code}' (ID: {request.Id}, RequestID: {request.RequestID})");
                    Logger.LogInfo($"RE2DotNet-CC: Registered effects: {string.Join(", ", _effects.Keys)}");
                    await SendResponseAsync(_connection, request, (int)EffectStatus.Failed, $"Unknown effect code: {request.Code}");
                    return;
                }
                
                Logger.LogInfo($"RE2DotNet-CC: Found effect handler for '{request.Code}' (ID: {request.Id}, RequestID: {request.RequestID})");
                
                // Execute effect with timeout to prevent hanging if effect never responds
                var effectResult = await ExecuteWithTimeoutAsync(
                    () => effect.ExecuteAsync(_gameState, request),
                    TimeSpan.FromSeconds(8));
                
                // Known statuses get a readable message, and any other value is echoed as a
                // number. The status itself is passed through unchanged.
                string resultMessage = effectResult switch
                {
                    (int)EffectStatus.Success => $"Effect '{request.Code}' executed successfully",
                    (int)EffectStatus.Failed => $"Effect '{request.Code}' failed to execute",
                    (int)EffectStatus.Unavailable => $"Effect '{request.Code}' is currently unavailable",
                    (int)EffectStatus.Retry => $"Effect '{request.Code}' could not be executed - please try again",
                    _ => $"Effect '{request.Code}' returned status {effectResult}"
                };
                
                Logger.LogInfo($"RE2DotNet-CC: Effect '{request.Code}' result: {effectResult} - {resultMessage}");
                // The effect's status goes back through SendResponseAsync, which also rewrites
                // Failed to Retry here.
                await SendResponseAsync(_connection, request, effectResult, resultMessage);
            }
            catch (Exception ex)
            {
                Logger.LogError($"RE2DotNet-CC: ❌ ERROR handling request - {ex.Message}");
                Logger.LogError($"RE2DotNet-CC: Stack trace: {ex.StackTrace}");
                
                // An exception from the lookup, the effect or the send is answered with Retry. A
                // failure to send that answer is only logged.
                if (_connection is not null)
                {
                    try
                    {
                        await SendResponseAsync(_connection, request, (int)EffectStatus.Retry, $"Error: {ex.Message}");
                    }
                    catch (Exception sendEx)
                    {
                        Logger.LogError($"RE2DotNet-CC: Failed to send error response - {sendEx.Message}");
                    }
                }
            }
            finally
            {
                if (acquired)
                {
                    _requestGate.Release();
                }
            }
        }
        
        /// <summary>
        /// Races the effect against a delay and returns the effect's status if it finishes first.
        /// For example, an effect done after 3 s returns its own status, while one still running
        /// after 8 s yields Retry. The timed-out effect task is not cancelled and keeps running.
        /// Exceptions from starting or awaiting the effect also give Retry.
        /// </summary>
        private static async Task<int> ExecuteWithTimeoutAsync(Func<Task<int>> startEffect, TimeSpan timeout)
        {
            try
            {
                // The delay is started before the effect is invoked, so the time the effect spends
                // before returning its task also counts toward the limit.
                var timeoutTask = Task.Delay(timeout);
                var resultTask = startEffect();
                
                var completedTask = await Task.WhenAny(resultTask, timeoutTask);
                if (completedTask == timeoutTask)
                {
                    Logger.LogError("RE2DotNet-CC: Effect execution timed out");
                    return (int)EffectStatus.Retry;
                }
                
                // Awaiting the completed task returns its status, or rethrows its exception into
                // the catch below.
                return await resultTask;
            }
            catch (Exception ex)
            {
                Logger.LogError($"RE2DotNet-CC: Error in ExecuteWithTimeoutAsync - {ex.Message}");
                return (int)EffectStatus.Retry;
            }
        }

        /// <summary>
        /// Builds the single effect response for a request. Failed is always reported as Retry,
        /// TimeRemaining is always zero, and the request's Id and RequestID are copied over.
        /// </summary>
        private static async Task SendResponseAsync(CCConnection connection, CCRequest request, int status, string message)
        {
            if (status == (int)EffectStatus.Failed)
            {
                // Failed becomes Retry, so Crowd Control is asked to try again rather than told
                // the effect failed.
                status = (int)EffectStatus.Retry;
            }
            var response = new CCResponse
            {
                Id = request.Id,
                RequestID = request.RequestID,
                Status = status,
                Message = message,
                TimeRemaining = 0,
                ResponseType = (int)CCResponseType.Effect
            };
            // Awaited here, unlike the fire-and-forget sends in the frame callback, so send errors
            // reach HandleRequest's catch.
            await connection.SendResponseAsync(response);
        }
    }
}
