/*
 * Runs a timed effect that sets the player to one uniform scale, through REFramework calls on the
 * game's managed objects. StartScale reads the player's current scale and, for the small variant,
 * a camera height, then starts a countdown. UpdateScale is ticked with a frame delta: it keeps
 * writing the target scale, holds the effect while the game is not ready, the player is on a
 * ladder or a motion override is set, and restores and clears everything when the countdown ends.
 * The state sits in shared fields such as _scaleActive, _scaleTimer, _targetScale, _originalScale,
 * _originalCameraY and _cameraTransform, so StartScale must run before UpdateScale has anything to
 * do. An aiming check reads the player condition's hold flag and caches the answer for 0.1
 * seconds.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Net.Sockets;
using System.Text.Json;
using System.Collections;
using System.Collections.Generic;
using REFrameworkNET;
using REFrameworkNET.Attributes;
using System.Linq;
using System.Numerics;
using via;
using ImGuiNET;
using ValueType = REFrameworkNET.ValueType;

namespace RE2DotNet_CC
{
    // Manages game state and effects (giant mode, speed control, etc.)
    public partial class GameState
    {
        /// <summary>
        /// Starts a scale effect (giant or small)
        /// </summary>
        public bool StartScale(float targetScale, int durationMs, bool isGiant)
        {
            // Only one scale effect may run at a time. A second call while one is active returns
            // false and changes no field, so the running effect's countdown and stored originals
            // are kept.
            if (_scaleActive)
            {
                LogError("GameState: Scale effect already active");
                return false;
            }
            
            // Get original scale
            object transform = GetPlayerTransform();
            // The method returns false here before any effect field is set, so a failed start
            // leaves _scaleActive false and UpdateScale treats the effect as never started.
            if (transform == null)
            {
                LogError("GameState: Cannot get player transform for scale effect");
                return false;
            }
            
            try
            {
                // get_LocalScale returns a ValueType (owned object semantics)
                // For value types, REFramework must return a copy, so modifying it directly won't affect
                // the original transform's scale. We need to manually update the scale.
                
                ManagedObject transformObj = transform as ManagedObject;
                // The transform is reached through the REFramework ManagedObject API, so anything
                // that is not a ManagedObject cannot be queried and the start is refused.
                if (transformObj == null)
                {
                    LogError("GameState: Player transform is not a ManagedObject");
                    return false;
                }
                
                // Only the X component of the returned scale is read later. The stored original is
                // one float and assumes the player was uniformly scaled, for example (1, 1, 1) is
                // stored as 1.0.
                var scaleObj = transformObj.Call("get_LocalScale");
                
                if (scaleObj == null)
                {
                    LogError("GameState: Cannot get LocalScale from transform");
                    return false;
                }
                
                // Debug: Log the type of the scale object
                LogInfo($"GameState: Scale object type: {scaleObj.GetType().Name}");
                
                // Try to access as ManagedObject
                ManagedObject scale = scaleObj as ManagedObject;
                // The scale can come back as a ManagedObject or as a REFramework ValueType, so the
                // two shapes are read in separate branches. Both branches end with _originalScale
                // holding a number.
                if (scale != null)
                {
                    // Store the original scale (to be scaled back to 1.0 later)
                    var scaleX = scale.Call("get_X");
                    // Both capitalisations of the X getter are tried because either may be the one
                    // that exists on the returned object. The lower-case one is used only when the
                    // upper-case call yields null.
                    if (scaleX == null)
                    {
                        scaleX = scale.Call("get_x");
                    }
                    if (scaleX != null)
                    {
                        _originalScale = Convert.ToSingle(scaleX);
                        LogInfo($"GameState: Got original scale from ManagedObject: {_originalScale}");
                    }
                    else
                    {
                        // A missing X value falls back to 1.0, so restoring later returns the
                        // player to unit scale rather than leaving _originalScale empty.
                        _originalScale = 1.0f; // Default scale
                        LogInfo($"GameState: Could not get original scale, using default 1.0");
                    }
                }
                else
                {
                    // Try as ValueType - access via ManagedObject interface
                    ValueType scaleValueType = scaleObj as ValueType;
                    if (scaleValueType != null)
                    {
                        // Access the underlying ManagedObject through reflection
                        try
                        {
                            // The ValueType is unwrapped by reflection through a public property
                            // named Value. If that property is absent or does not hold a
                            // ManagedObject, nothing is stored and the 1.0 fallback below applies.
                            var type = scaleValueType.GetType();
                            var managedObjectProperty = type.GetProperty("Value");
                            if (managedObjectProperty != null)
                            {
                                var managedObjValue = managedObjectProperty.GetValue(scaleValueType);
                                if (managedObjValue != null)
                                {
                                    ManagedObject scaleManagedObj = managedObjValue as ManagedObject;
                                    if (scaleManagedObj != null)
                                    {
                                        var scaleX = scaleManagedObj.Call("get_X") ?? scaleManagedObj.Call("get_x");
                                        if (scaleX != null)
                                        {
                                            _originalScale = Convert.ToSingle(scaleX);
                                            LogInfo($"GameState: Got original scale from ValueType: {_originalScale}");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error here is logged and swallowed so the fallback check below
                            // still runs and the start can continue.
                            LogError($"GameState: Error extracting scale from ValueType - {ex.Message}");
                        }
                    }
                    
                    // 1.0 is filled in only when no value was set by the reflection path, so a
                    // successful read is never overwritten.
                    if (!_originalScale.HasValue)
                    {
                        _originalScale = 1.0f; // Default scale
                        LogInfo($"GameState: Could not get original scale, using default 1.0");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error getting original scale - {ex.Message}");
                // Any error while reading the scale still lets the effect start, with 1.0 as the
                // value to restore to.
                _originalScale = 1.0f; // Default scale
            }
            
            // The effect fields are set only after the original scale has been settled. The
            // duration is turned into seconds for the per-frame countdown, so 5000 ms gives a
            // _scaleTimer of 5.0 and 0 ms gives 0, which ends the effect on the first ready
            // update.
            _targetScale = targetScale;
            _scaleTimer = durationMs / 1000.0f;
            _scaleActive = true;
            _isGiant = isGiant;
            
            // Store original camera height for small mode
            if (!isGiant)
            {
                // Only the small variant looks up the camera height. For the giant variant this
                // whole block is skipped, and _originalCameraY and _cameraTransform are not
                // touched.
                try
                {
                    // Failure to find the camera does not undo the effect, which is already marked
                    // active above. Without a camera height, UpdateScale simply skips the camera
                    // restore.
                    object primaryCamera = GetPrimaryCamera();
                    if (primaryCamera != null)
                    {
                        ManagedObject cameraObj = primaryCamera as ManagedObject;
                        if (cameraObj != null)
                        {
                            // Try to get camera transform from GameObject
                            ManagedObject cameraTransform = null;
                            object cameraGameObjectRaw = null;
                            
                            // First, try to get the GameObject (use field or property, not MethodInfo)
                            // So it can work with both Camera refs and GameObject refs
                            try
                            {
                                // The owning GameObject is read from the ownerGameObject field
                                // first, with the get_GameObject call as a fallback. A thrown
                                // error is only logged, so the later fallbacks below still get
                                // their turn.
                                cameraGameObjectRaw = cameraObj.GetField("ownerGameObject");
                                
                                if (cameraGameObjectRaw == null)
                                {
                                    // Try calling get_GameObject() as a method
                                    cameraGameObjectRaw = cameraObj.Call("get_GameObject");
                                }
                                
                                if (cameraGameObjectRaw == null)
                                {
                                    LogInfo($"GameState: Could not get GameObject from camera (both ownerGameObject field and get_GameObject failed)");
                                }
                            }
                            catch (Exception fieldEx)
                            {
                                LogInfo($"GameState: Error getting GameObject - {fieldEx.Message}");
                            }
                            
                            // The camera's Transform is needed both to read the height now and to
                            // write it back later. Without a GameObject, the Transform-based and
                            // joint-based reads are skipped.
                            if (cameraGameObjectRaw != null)
                            {
                                // Now get Transform from GameObject
                                ManagedObject cameraGameObject = cameraGameObjectRaw as ManagedObject;
                                if (cameraGameObject != null)
                                {
                                    // Try get_Transform()
                                    try
                                    {
                                        // A result that is not a ManagedObject becomes null
                                        // through the as cast and is treated the same as a failed
                                        // call.
                                        cameraTransform = cameraGameObject.Call("get_Transform") as ManagedObject;
                                        if (cameraTransform == null)
                                        {
                                            LogInfo($"GameState: Could not get Transform from GameObject");
                                        }
                                    }
                                    catch (Exception transformEx)
                                    {
                                        LogInfo($"GameState: Error getting Transform from GameObject - {transformEx.Message}");
                                    }
                                    
                                    // The camera transform is kept even if no height is found
                                    // later. UpdateScale restores the camera only when both
                                    // _cameraTransform and _originalCameraY are set, so a stored
                                    // transform alone has no effect.
                                    if (cameraTransform != null)
                                    {
                                        // Store camera transform for height adjustment
                                        _cameraTransform = cameraTransform;
                                        
                                        // Get original Y position
                                        try
                                        {
                                            // The position comes back as a vec3 ValueType. Its
                                            // height component is read first by index and then
                                            // through a typed cast.
                                            var position = cameraTransform.Call("get_Position");
                                            if (position != null)
                                            {
                                                // Position is a vec3 ValueType which wraps a ManagedObject
                                                // Try to get Y directly
                                                var positionValueType = position as ValueType;
                                                if (positionValueType != null)
                                                {
                                                    // Index 1 of an x, y, z vector selects the second
                                                    // component, the vertical y value.
                                                    var y = positionValueType.Call("get_Item", 1);
                                            if (y != null)
                                            {
                                                _originalCameraY = Convert.ToSingle(y);
                                            }
                                            else
                                            {
                                                // Try casting to vec3 and access y directly
                                                try
                                                {
                                                    // This cast is tried only when the indexed read
                                                    // returned null. A failed cast or an exception
                                                    // leaves _originalCameraY unset for the joint
                                                    // fallback.
                                                    via.vec3 vec = positionValueType as via.vec3;
                                                    if (vec != null)
                                                    {
                                                        _originalCameraY = vec.y;
                                                    }
                                                }
                                                catch { }
                                            }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogInfo($"GameState: Error getting camera Y from Transform - {ex.Message}");
                                        }
                                        
                                        // If still not set, try getting position from Joint
                                        if (!_originalCameraY.HasValue)
                                        {
                                            // The joint path runs only when the transform's own
                                            // position gave no height. It tries a single indexed
                                            // joint, then enumeration, then a plain array, and
                                            // stops at the first one that yields a y value.
                                            try
                                            {
                                                LogInfo($"GameState: Attempting to get position from joint...");
                                                // Try to get the joints from the transform via get_Joints()
                                                var joints = cameraTransform.Call("get_Joints");
                                                // The joint collection's runtime type is logged
                                                // because it decides which of the access attempts
                                                // below can work.
                                                if (joints != null)
                                                {
                                                    LogInfo($"GameState: Got joints object, type: {joints.GetType().Name}");
                                                    
                                                    // First, try treating it as a ManagedObject (System.Array might be represented as such)
                                                    ManagedObject jointsManaged = joints as ManagedObject;
                                                    if (jointsManaged != null)
                                                    {
                                                        // Try to get first joint using Call("get_Item", 0) or similar
                                                        try
                                                        {
                                                            // An indexed getter is tried first, then a Get
                                                            // method, both asking for element 0. Enumeration is
                                                            // used only when both return null.
                                                            var jointObj = jointsManaged.Call("get_Item", 0) ?? jointsManaged.Call("Get", 0);
                                                            if (jointObj == null)
                                                            {
                                                                // Try accessing as array element via method
                                                                var jointsArray = joints as IEnumerable;
                                                                if (jointsArray != null)
                                                                {
                                                                    // The loop takes the first joint whose position
                                                                    // exposes a public y or Y property and breaks there.
                                                                    // Joints that are null, not ManagedObjects, or have
                                                                    // no position are skipped, so a later joint can
                                                                    // supply the value.
                                                                    foreach (var jointItem in jointsArray)
                                                                    {
                                                                        if (jointItem != null)
                                                                        {
                                                                            ManagedObject jointManaged = jointItem as ManagedObject;
                                                                            if (jointManaged != null)
                                                                            {
                                                                                var jointPos = jointManaged.Call("get_Position");
                                                                                if (jointPos != null)
                                                                                {
                                                                                    ValueType jointPosValueType = jointPos as ValueType;
                                                                                    if (jointPosValueType != null)
                                                                                    {
                                                                                        var yProperty = jointPosValueType.GetType().GetProperty("y", BindingFlags.Public | BindingFlags.Instance)
                                                                                                     ?? jointPosValueType.GetType().GetProperty("Y", BindingFlags.Public | BindingFlags.Instance);
                                                                                        if (yProperty != null)
                                                                                        {
                                                                                            _originalCameraY = Convert.ToSingle(yProperty.GetValue(jointPosValueType));
                                                                                            LogInfo($"GameState: Stored original camera Y position via Joint: {_originalCameraY}");
                                                                                            break; // Found it, exit loop
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // The single joint found by index is read with the
                                                                // same y or Y property lookup as in the loop, but
                                                                // nothing is retried if it yields no value.
                                                                ManagedObject jointObjManaged = jointObj as ManagedObject;
                                                                if (jointObjManaged != null)
                                                                {
                                                                    var jointPos = jointObjManaged.Call("get_Position");
                                                                    if (jointPos != null)
                                                                    {
                                                                        ValueType jointPosValueType = jointPos as ValueType;
                                                                        if (jointPosValueType != null)
                                                                        {
                                                                            var yProperty = jointPosValueType.GetType().GetProperty("y", BindingFlags.Public | BindingFlags.Instance)
                                                                                         ?? jointPosValueType.GetType().GetProperty("Y", BindingFlags.Public | BindingFlags.Instance);
                                                                            if (yProperty != null)
                                                                            {
                                                                                _originalCameraY = Convert.ToSingle(yProperty.GetValue(jointPosValueType));
                                                                                LogInfo($"GameState: Stored original camera Y position via Joint: {_originalCameraY}");
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch (Exception managedEx)
                                                        {
                                                            LogInfo($"GameState: Error accessing joint from ManagedObject - {managedEx.Message}");
                                                        }
                                                    }
                                                    
                                                    // If still not found, try as array
                                                    if (!_originalCameraY.HasValue)
                                                    {
                                                        // The array attempt runs only if the ManagedObject
                                                        // attempts left the height unset, and it looks only
                                                        // at element 0. An empty array or a non-array is
                                                        // logged and left unset.
                                                        Array jointsArray = joints as Array;
                                                        if (jointsArray != null && jointsArray.Length > 0)
                                                        {
                                                            LogInfo($"GameState: Joints array has {jointsArray.Length} elements");
                                                            // Only the first joint is used. If it is null or has
                                                            // no readable y, the array holds no further
                                                            // candidates for this attempt.
                                                            object firstJoint = jointsArray.GetValue(0);
                                                            if (firstJoint != null)
                                                            {
                                                                ManagedObject firstJointManaged = firstJoint as ManagedObject;
                                                                if (firstJointManaged != null)
                                                                {
                                                                    // Try get_Position() directly
                                                                    var jointPosition = firstJointManaged.Call("get_Position");
                                                                    if (jointPosition != null)
                                                                    {
                                                                        ValueType firstJointPosValueType = jointPosition as ValueType;
                                                                        if (firstJointPosValueType != null)
                                                                        {
                                                                            var firstYProperty = firstJointPosValueType.GetType().GetProperty("y", BindingFlags.Public | BindingFlags.Instance)
                                                                                              ?? firstJointPosValueType.GetType().GetProperty("Y", BindingFlags.Public | BindingFlags.Instance);
                                                                            if (firstYProperty != null)
                                                                            {
                                                                                _originalCameraY = Convert.ToSingle(firstYProperty.GetValue(firstJointPosValueType));
                                                                                LogInfo($"GameState: Stored original camera Y position via Joint: {_originalCameraY}");
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            LogInfo($"GameState: Joints is not an Array or is empty");
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    LogInfo($"GameState: Could not get Joints from transform");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                LogInfo($"GameState: Error getting camera Y from Joint - {ex.Message}");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The log names the actual runtime type so a non-ManagedObject
                                    // GameObject can be recognised.
                                    LogInfo($"GameState: GameObject is not a ManagedObject (type: {cameraGameObjectRaw.GetType().Name})");
                                }
                            }
                            
                            // If still not found, try other methods
                            if (!_originalCameraY.HasValue)
                            {
                                // Try get_WorldMatrix() to get position
                                try
                                {
                                    var worldMatrix = cameraObj.Call("get_WorldMatrix");
                                    if (worldMatrix != null)
                                    {
                                        ValueType matrixValueType = worldMatrix as ValueType;
                                        if (matrixValueType != null)
                                        {
                                            // Try to get Mat4 and extract position
                                            var matrixType = matrixValueType.GetType();
                                            // In a 3x4 or 4x4 matrix, position is typically in the last column
                                            var fields = matrixType.GetFields(BindingFlags.Public | BindingFlags.Instance);
                                            foreach (var field in fields)
                                            {
                                                if (field.Name.ToLower().Contains("m") || field.Name.ToLower().Contains("matrix"))
                                                {
                                                    try
                                                    {
                                                        var matrixValue = field.GetValue(matrixValueType);
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogInfo($"GameState: Could not get camera Y from WorldMatrix - {ex.Message}");
                                }
                            }
                            
                            // Last resort: estimate camera height from player position
                            if (!_originalCameraY.HasValue)
                            {
                                try
                                {
                                    // As a last resort the height is estimated from the player's
                                    // root position. This path does not depend on the camera
                                    // transform, so it can still succeed when every camera lookup
                                    // above failed.
                                    object playerTransform = GetPlayerTransform();
                                    if (playerTransform != null)
                                    {
                                        ManagedObject playerTransformObj = playerTransform as ManagedObject;
                                        if (playerTransformObj != null)
                                        {
                                            var playerPosition = playerTransformObj.Call("get_Position");
                                            if (playerPosition != null)
                                            {
                                                ValueType playerPosValueType = playerPosition as ValueType;
                                                if (playerPosValueType != null)
                                                {
                                                    // Unlike the joint reads, which use properties, the
                                                    // player position is read through a public field
                                                    // named y or Y.
                                                    var playerYField = playerPosValueType.GetType().GetField("y", BindingFlags.Public | BindingFlags.Instance)
                                                                     ?? playerPosValueType.GetType().GetField("Y", BindingFlags.Public | BindingFlags.Instance);
                                                    if (playerYField != null)
                                                    {
                                                        // For example, a player y of 0.0 gives an estimated
                                                        // camera y of 1.6, and a player y of 3.2 gives 4.8.
                                                        float playerY = Convert.ToSingle(playerYField.GetValue(playerPosValueType));
                                                        // Estimate camera height as player height + approximate eye height offset
                                                        // Typical player height ~1.7m, camera is usually at eye level ~1.6m above feet
                                                        _originalCameraY = playerY + 1.6f;
                                                        LogInfo($"GameState: Estimated original camera Y from player position: {_originalCameraY} (player Y: {playerY})");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogInfo($"GameState: Could not estimate camera Y from player position - {ex.Message}");
                                }
                            }
                            
                            // Reaching this point with no height is only logged. The scale effect
                            // carries on, and the camera restores in UpdateScale are skipped
                            // because _originalCameraY stays null.
                            if (!_originalCameraY.HasValue)
                            {
                                LogError($"GameState: Could not get camera Y position using any method - camera height adjustment will not work");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If we can't get camera, zoom back won't work
                    // Log the error so we can debug it
                    LogError($"GameState: Could not access camera for height adjustment - {ex.Message}");
                }
            }
            
            // true is returned whenever the effect was armed, including when no camera height was
            // found or the scale fell back to 1.0.
            LogInfo($"GameState: Scale effect started - Original: {_originalScale}, Target: {targetScale}, Duration: {_scaleTimer}s, IsGiant: {isGiant}");
            return true;
        }
        
        /// <summary>
        /// The current player's root Transform, or null when there is no player.
        /// </summary>
        private object? GetPlayerTransform()
        {
            // The player is looked up fresh on each call: PlayerManager singleton, then its
            // current player, then that player's Transform. A missing singleton or player turns
            // the whole chain into null through the null-conditional calls.
            var player = API.GetManagedSingleton("app.ropeway.PlayerManager")?.Call("get_CurrentPlayer") as ManagedObject;
            return player?.Call("get_Transform");
        }

        /// <summary>
        /// Updates scale effect (call from a timer or update loop)
        /// </summary>
        /// <param name="deltaTime">Time since last update in seconds</param>
        /// <param name="isGameReady">Whether game is in a ready state to accept changes</param>
        /// <param name="wasPaused">Output: whether effect state changed to paused this frame</param>
        /// <param name="justResumed">Output: whether effect was resumed this frame</param>
        public bool UpdateScale(float deltaTime, bool isGameReady, out bool wasPaused, out bool justResumed)
        {
            // Both flags are cleared at the start of each call, so they describe only this tick.
            // The caller has to read them after every call.
            wasPaused = false;
            justResumed = false;
            
            if (!_scaleActive)
            {
                // Clear stale state if _scaleActive is false but state variables still have values
                if (_originalScale.HasValue || _scaleTimer > 0 || _scaleRequestId > 0 || _originalCameraY.HasValue)
                {
                    LogInfo($"GameState: Clearing stale scale state");
                    _originalScale = null;
                    _scaleTimer = -1f;
                    _scaleRequestId = 0;
                    _scaleRequestID = null;
                    _scaleWasPaused = false;
                    _targetScale = 1f;
                    _isGiant = false;
                    _originalCameraY = null;
                    _cameraTransform = null;
                    _aimZoomOffset = 0f;
                    _aimForwardX = 0f;
                    _aimForwardZ = 0f;
                    _aimBlend = 0f;
                }
                return false; // No effect active
            }
            
            // While the game is not ready the countdown is frozen, because this return comes
            // before the decrement. The target scale is still written each tick, so the player
            // keeps the scaled look while paused.
            if (!isGameReady)
            {
                wasPaused = true;
                
                if (!_scaleWasPaused)
                {
                    _scaleWasPaused = true;
                    LogInfo($"GameState: Scale effect paused (game not ready)");
                }
                
                // Keep applying scale even when paused (to maintain visual effect)
                ApplyScale();
                return true; // Still active, just paused
            }
            
            // Game is ready - check if we were paused
            if (_scaleWasPaused)
            {
                // justResumed is true only on the first ready tick after a not-ready pause, since
                // _scaleWasPaused is cleared at once.
                justResumed = true;
                _scaleWasPaused = false;
                LogInfo($"GameState: Scale effect resumed (game ready)");
            }
            
            // Check if player is on ladder - pause scaling
            if (IsPlayerOnLadder())
            {
                // A ladder pause is checked only once the game is ready. It restores the original
                // scale and camera height on every tick the player is on the ladder and returns
                // before the decrement, so the remaining duration is kept for later.
                wasPaused = true;
                
                _scalePausedForLadder = true;
                
                // Restore original scale temporarily (keep the effect but don't modify while climbing)
                if (_originalScale.HasValue)
                {
                    // Restore scale but keep the effect state
                    RestoreScale();
                }
                
                // Restore camera height while on ladder
                if (_originalCameraY.HasValue && _cameraTransform != null)
                {
                    RestoreCameraHeight();
                }
                
                return true; // Effect is still active, but paused for ladder
            }
            else
            {
                // Leaving the ladder reports justResumed so the caller knows the scale is about to
                // be written again. The actual reapply happens further down in this same tick
                // through ApplyScale, unless a motion override or expiry stops it first.
                if (_scalePausedForLadder)
                {
                    _scalePausedForLadder = false;
                    justResumed = true; // Consider this a resume so we know to reapply
                }
            }
            
            // A motion override is handled like the ladder pause: the originals are restored each
            // tick, the countdown is frozen, and true is returned. The paused message is logged
            // only on the first such tick.
            if (_motionPauseActive)
            {
                wasPaused = true;

                if (!_scalePausedForMotion)
                {
                    _scalePausedForMotion = true;
                    LogInfo($"GameState: Scale effect paused (motion override)");
                }

                if (_originalScale.HasValue)
                {
                    RestoreScale();
                }

                if (_originalCameraY.HasValue && _cameraTransform != null)
                {
                    RestoreCameraHeight();
                }

                return true;
            }

            if (_scalePausedForMotion)
            {
                // justResumed can be set by more than one of the checks above in the same tick.
                // Each of them means the scale is written again below.
                _scalePausedForMotion = false;
                justResumed = true;
                LogInfo($"GameState: Scale effect resumed (motion override cleared)");
            }
            
            // This catches a countdown that was already at or below zero when the tick began, such
            // as a 0 ms duration. In that case the effect ends without the target scale ever being
            // applied.
            if (_scaleTimer <= 0)
            {
                // Restore original scale
                if (_originalScale.HasValue)
                {
                    LogInfo($"GameState: Scale effect expired, restoring scale to {_originalScale}");
                    RestoreScale();
                }
                
                // Restore camera height if it was modified
                if (_originalCameraY.HasValue && _cameraTransform != null)
                {
                    RestoreCameraHeight();
                }
                
                // Clear all scale state
                _originalScale = null;
                _scaleTimer = -1f;
                _scaleActive = false;
                // The request ids stay: the caller sends Stopped with them, then clears them.
                _scaleWasPaused = false;
                _targetScale = 1f;
                _isGiant = false;
                _originalCameraY = null;
                _cameraTransform = null;
                _aimZoomOffset = 0f;
                _aimForwardX = 0f;
                _aimForwardZ = 0f;
                _aimBlend = 0f;
                return false; // Effect has ended
            }
            
            // The countdown drops by the caller's delta in seconds. With a 5.0 s timer and a
            // steady 0.016 s delta, it takes 313 ticks to reach zero.
            _scaleTimer -= deltaTime;
            
            // Apply scale
            ApplyScale();
            
            // Expiry after this frame's decrement restores the original scale and camera height
            // right away instead of waiting a frame.
            if (_scaleTimer <= 0)
            {
                // Restore original scale
                if (_originalScale.HasValue)
                {
                    // For example, a timer of 0.01 minus a delta of 0.016 gives -0.006. The target
                    // scale was just written, and on that same tick it is restored to the
                    // original.
                    LogInfo($"GameState: Scale effect expired, restoring scale to {_originalScale}");
                    RestoreScale();
                }
                
                // Restore camera height if it was modified
                if (_originalCameraY.HasValue && _cameraTransform != null)
                {
                    RestoreCameraHeight();
                }
                
                // Clear all scale state
                _originalScale = null;
                _scaleTimer = -1f;
                _scaleActive = false;
                // The request ids stay: the caller sends Stopped with them, then clears them.
                _scaleWasPaused = false;
                _targetScale = 1f;
                _isGiant = false; // Clear giant mode flag
                _originalCameraY = null;
                _cameraTransform = null;
                _aimZoomOffset = 0f;
                _aimForwardX = 0f;
                _aimForwardZ = 0f;
                _aimBlend = 0f;
                return false; // Effect has ended
            }
            
            // true means the effect is still counting down and the target scale was written this
            // tick.
            return true; // Effect is still active
        }
        
        /// <summary>
        /// Applies scale to player
        /// </summary>
        private void ApplyScale()
        {
            // This guard lets ApplyScale be called at any time. With no active effect, it touches
            // nothing.
            if (!_scaleActive)
            {
                return;
            }
            
            // The player transform is looked up again on every apply. A different current player
            // therefore gets the scale, and no player means nothing is done for this tick.
            object transform = GetPlayerTransform();
            if (transform == null)
            {
                return;
            }
            
            try
            {
                // The root transform is scaled first and then every descendant is scaled
                // individually. Each descendant gets the same absolute value, _targetScale, rather
                // than a value multiplied by its parent's.
                ManagedObject transformObj = transform as ManagedObject;
                if (transformObj == null)
                {
                    return;
                }
                
                // Apply scale to the player transform
                ApplyScaleToTransform(transformObj);
                
                // Also recursively scale all child transforms (model mesh, skeleton, etc.)
                ScaleAllChildrenRecursive(transformObj);
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error applying scale - {ex.Message}");
            }
        }
        
        /// <summary>
        /// Recursively scales all child transforms
        /// </summary>
        private void ScaleAllChildrenRecursive(ManagedObject transformObj)
        {
            // The hierarchy is walked depth-first through a first-child link and a next-sibling
            // chain. For a root with children A and B, where A has a child A1, the order is A, A1,
            // B. The recursion is as deep as the hierarchy.
            try
            {
                // Get first child
                var firstChild = transformObj.Call("get_Child");
                if (firstChild == null)
                {
                    return; // No children
                }
                
                // Iterate through all children at this level
                ManagedObject currentChild = firstChild as ManagedObject;
                // An exception in a child's own subtree is caught inside that deeper call, so the
                // walk goes on to the next sibling. An exception from get_Next at this level ends
                // the remaining siblings here.
                while (currentChild != null)
                {
                    ApplyScaleToTransform(currentChild);
                    
                    // Recursively scale this child's children
                    ScaleAllChildrenRecursive(currentChild);
                    
                    // Get next sibling
                    var nextSibling = currentChild.Call("get_Next");
                    // A null or non-ManagedObject sibling ends the chain at this level. This is
                    // the loop's only exit apart from an exception.
                    if (nextSibling == null)
                    {
                        break; // No more siblings
                    }
                    
                    currentChild = nextSibling as ManagedObject;
                    if (currentChild == null)
                    {
                        break;
                    }
                }
            }
            catch
            {
                // Silently fail - some transforms might not have children or accessible children
            }
        }
        
        /// <summary>
        /// Applies scale to a single transform object
        /// </summary>
        private void ApplyScaleToTransform(ManagedObject transformObj)
        {
            // All three axes get the same _targetScale. The original scale is not used here, so a
            // target of 2.0 makes the local scale (2, 2, 2) whatever it was before.
            try
            {
                // get_LocalScale returns a ValueType (owned object)
                // For value types, REFramework returns a copy, so we need to:
                // 1. Get the scale
                // 2. Try to modify it if it's a ManagedObject
                // 3. If it's a ValueType, create a new vec3 and set it
                var scaleObj = transformObj.Call("get_LocalScale");
                
                if (scaleObj == null)
                {
                    return;
                }
                
                // Try to get x, y, z directly from ManagedObject
                ManagedObject scale = scaleObj as ManagedObject;
                // When the scale is a ManagedObject, its components are set in place and the
                // object is passed back through set_LocalScale. The write-back is what makes the
                // change reach the transform, as explained in the comment above.
                if (scale != null)
                {
                    // Set all three scale components
                    scale.Call("set_x", _targetScale);
                    scale.Call("set_y", _targetScale);
                    scale.Call("set_z", _targetScale);
                    
                    // Set the scale back to the transform
                    transformObj.Call("set_LocalScale", scale);
                    return;
                }
                
                // If it's a ValueType (like vec3), try to access it via reflection
                ValueType scaleValueType = scaleObj as ValueType;
                if (scaleValueType != null)
                {
                    try
                    {
                        // Try using REFramework documented approach: TypeDefinition.Invoke to create new instances
                        // First, try to get TypeDefinition from the ValueType's internal type member
                        var valueTypeType = scaleValueType.GetType();
                        // The TypeDefinition is looked for first in a non-public instance field
                        // named m_type on the ValueType. If that is missing, a type-database
                        // search below is tried.
                        var typeFieldInfo = valueTypeType.GetField("m_type", BindingFlags.NonPublic | BindingFlags.Instance);
                        
                        TypeDefinition typeDef = null;
                        
                        if (typeFieldInfo != null)
                        {
                            typeDef = typeFieldInfo.GetValue(scaleValueType) as TypeDefinition;
                        }
                        
                        // If direct access failed, try to find the type using API
                        if (typeDef == null)
                        {
                            var tdb = API.GetTDB();
                            if (tdb != null)
                            {
                                // The candidate type names are tried in this order, and the first
                                // one the database finds is used.
                                string[] typeNames = { "via.Vector3", "via.Vector3f", "via.Vec3", "via.Vec3f", "via.vec3" };
                                foreach (var typeName in typeNames)
                                {
                                    typeDef = tdb.FindType(typeName);
                                    if (typeDef != null)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        
                        // The type definition only decides whether any creation attempt is made.
                        // The first attempt builds a via.vec3 directly and does not use typeDef.
                        if (typeDef != null)
                        {
                            try
                            {
                                // Try using ValueType.New<vec3> as documented
                                via.vec3 newScale = ValueType.New<via.vec3>();
                                // A fresh vector is built instead of editing the returned copy,
                                // and all three components get the target value before it is
                                // passed to set_LocalScale.
                                newScale.x = _targetScale;
                                newScale.y = _targetScale;
                                newScale.z = _targetScale;
                                
                                // Try setting it
                                transformObj.Call("set_LocalScale", newScale);
                                return;
                            }
                            catch (Exception vecEx)
                            {
                                LogError($"GameState: Could not use ValueType.New<via.vec3> - {vecEx.Message}");
                            }
                            
                            // Try using TypeDefinition.Invoke to create a new instance
                            try
                            {
                                // Try common constructor/factory method names
                                object newScaleVec = null;
                                
                                // Try "New" first
                                try
                                {
                                    // If ValueType.New failed, a three-argument factory is tried
                                    // under the names New, new and .ctor in that order. Each
                                    // failure is swallowed, and only a non-null result is used.
                                    newScaleVec = typeDef.Invoke("New", new object[] { _targetScale, _targetScale, _targetScale });
                                }
                                catch { }
                                
                                // Try "new" (lowercase)
                                if (newScaleVec == null)
                                {
                                    try
                                    {
                                        newScaleVec = typeDef.Invoke("new", new object[] { _targetScale, _targetScale, _targetScale });
                                    }
                                    catch { }
                                }
                                
                                // Try ".ctor" (constructor)
                                if (newScaleVec == null)
                                {
                                    try
                                    {
                                        newScaleVec = typeDef.Invoke(".ctor", new object[] { _targetScale, _targetScale, _targetScale });
                                    }
                                    catch { }
                                }
                                
                                // A null result from all three names falls through to the error
                                // logs below, and the transform keeps its current scale.
                                if (newScaleVec != null)
                                {
                                    transformObj.Call("set_LocalScale", newScaleVec);
                                    LogInfo($"GameState: Created new scale vector using TypeDefinition.Invoke with various method names");
                                    return;
                                }
                            }
                            catch (Exception invokeEx)
                            {
                                LogError($"GameState: Could not create new scale using TypeDefinition.Invoke - {invokeEx.Message}");
                            }
                            
                            // These logs run on every transform that fails on every apply. A
                            // failing type can therefore repeat them for each node and each tick.
                            LogError($"GameState: Could not create new scale vector for type: {typeDef.GetName()}");
                        }
                        else
                        {
                            LogError($"GameState: Could not find scale type definition from ValueType");
                        }
                    }
                    catch (Exception valueTypeEx)
                    {
                        LogError($"GameState: Error handling ValueType scale - {valueTypeEx.Message}");
                    }
                    
                    // This is reached whenever none of the ValueType attempts returned early,
                    // including after an exception in the lookup code.
                    LogError($"GameState: All methods to modify ValueType scale failed");
                    return;
                }
                
                // A scale object of any other kind is logged with its runtime type and left
                // unchanged.
                LogError($"GameState: Scale is neither ManagedObject nor ValueType in ApplyScale (type: {scaleObj.GetType().Name})");
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error applying scale - {ex.Message}");
            }
        }

        /// <summary>
        /// Checks if player is currently aiming (for aiming height adjustment)
        /// </summary>
        private bool IsPlayerAiming()
        {
            // The result is reused for 0.1 seconds of wall-clock time. Calls at 0.00 s and 0.05 s
            // return the same value, and a call at 0.12 s queries again.
            var now = DateTime.Now;
            if (_hasCachedAimingResult && (now - _lastAimingCheck).TotalSeconds < 0.1)
            {
                return _cachedAimingResult;
            }
            
            bool aimingResult = false;
            
            try
            {
                // The hold state is tri-state. true means aiming, false means not aiming, and null
                // (the condition could not be read) also gives false, but without a log entry.
                bool? conditionHold = TryGetConditionHold();
                if (conditionHold == true)
                {
                    aimingResult = true;
                    LogAimingStateIfChanged("Condition", aimingResult);
                }
                else if (conditionHold.HasValue)
                {
                    aimingResult = false;
                    LogAimingStateIfChanged("Condition", aimingResult);
                }
            }
            catch (Exception) { } // Silently fail
            
            // Even a false result from a failed read is cached, so the next check within 0.1
            // seconds does not retry.
            _cachedAimingResult = aimingResult;
            _hasCachedAimingResult = true;
            _lastAimingCheck = now;
            return aimingResult;
        }
        
        private void LogAimingStateIfChanged(string source, bool value)
        {
            // Only log when the aiming state changes to reduce log spam
            if (value != _lastLoggedAimingState)
            {
                LogInfo($"GameState: IsPlayerAiming - {source} returned: {value}");
                _lastLoggedAimingState = value;
            }
        }
        
        private bool? TryGetConditionHold()
        {
            // null is returned whenever neither the getter nor the fields produce a value, and
            // also when any step throws.
            bool? holdState = null;
            try
            {
                // The player condition is fetched lazily through UpdatePlayerCondition when no
                // cached one exists. If it is still null afterwards, the result is null.
                if (_currentPlayerCondition == null)
                {
                    UpdatePlayerCondition();
                }
                
                if (_currentPlayerCondition == null)
                {
                    return null;
                }
                
                ManagedObject conditionObj = _currentPlayerCondition as ManagedObject;
                if (conditionObj == null)
                {
                    return null;
                }
                
                // Use get_IsHold() method first
                try
                {
                    // The getter is preferred. Any non-null result is converted with
                    // Convert.ToBoolean, and a conversion error is swallowed like a missing
                    // method.
                    var holdValue = conditionObj.Call("get_IsHold");
                    if (holdValue != null)
                    {
                        holdState = Convert.ToBoolean(holdValue);
                    }
                }
                catch (Exception) { } // Silently fail if method doesn't exist
                
                // If that didn't work, try to get the IsHold field directly
                if (!holdState.HasValue)
                {
                    try
                    {
                        // The fallback reads the auto-property backing field name first and then a
                        // plain field named IsHold, taking the first non-null value.
                        var holdField = conditionObj.GetField("<IsHold>k__BackingField") 
                                       ?? conditionObj.GetField("IsHold");
                        if (holdField != null)
                        {
                            holdState = Convert.ToBoolean(holdField);
                        }
                    }
                    catch (Exception) { } // Silently fail if field doesn't exist
                }
                
            }
            catch (Exception) { } // Silently fail if component doesn't exist
            
            // The value comes from whichever source answered first: the getter, the backing field,
            // or the IsHold field.
            return holdState;
        }
        
    }
}
