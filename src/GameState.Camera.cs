/*
 * Runs the camera, field-of-view and size-restore parts of the Crowd Control effects, plus the
 * start of the speed effect, against the game's camera manager, player manager and transforms, all
 * reached through REFramework calls by name. While a shrink effect runs, ApplyCameraHeight is
 * called repeatedly: it lowers the camera by an amount tied to the target scale and eases a
 * smaller drop and a forward push toward the player in or out as the player aims. The fields
 * _aimBlend, _aimForwardX/Z and _aimZoomOffset carry that easing from one call to the next.
 * StopScale puts back the saved scale on the player transform tree and the saved camera height,
 * and only then clears the shared scale and camera fields that those restores read. The
 * field-of-view effect follows a start, apply each frame, then tick-until-done order driven by
 * _fovTimer, and StartSpeed saves the player's motion speed before applying the target speed.
 */
using System;
using REFrameworkNET;
using REFrameworkNET.Attributes;
using REFrameworkNET.Callbacks;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace RE2DotNet_CC
{
    /// <summary>
    /// Manages game state for Crowd Control effects (scale, speed, etc.)
    /// Responsibilities: Track original values, apply/restore effects, manage timers
    /// </summary>
    public partial class GameState
    {
        /// <summary>
        /// Apply camera height adjustment based on scale
        /// Only applies while a non-giant scale effect is active
        /// </summary>
        public void ApplyCameraHeight()
        {
            // Any of these flags ends the call before the camera is touched: no scale effect, a
            // giant (enlarging) effect, or a pause for a ladder or a motion.
            if (!_scaleActive || _isGiant || _scalePausedForLadder || _scalePausedForMotion)
            {
                return;
            }

            // Also needs a ready game and a stored player manager; the transform fallback further
            // down tests the same two values again.
            if (!_isGameReady || _playerManager == null)
            {
                return;
            }

            // If camera Y is not captured yet, try capturing it here as a fallback.
            if (!_originalCameraY.HasValue)
            {
                // Fallback capture of the base height, using the same transform lookup as the main
                // path below: get_Transform when the camera's type defines it, else the owner
                // GameObject (field first, then get_GameObject) and its transform; Y is then read
                // from the position.
                try
                {
                    object? cameraObj = GetPrimaryCamera();
                    if (cameraObj != null)
                    {
                        ManagedObject? cameraManagedObj = cameraObj as ManagedObject;
                        if (cameraManagedObj != null)
                        {
                            var camTd = cameraManagedObj.GetTypeDefinition();
                            ManagedObject? camTransform = null;
                            // FindMethod is checked before Call so a camera type without the
                            // method is never invoked with it.
                            if (camTd?.FindMethod("get_Transform") != null)
                            {
                                camTransform = cameraManagedObj.Call("get_Transform") as ManagedObject;
                            }
                            if (camTransform == null)
                            {
                                object? ownerGameObject = null;
                                if (camTd?.FindField("ownerGameObject") != null)
                                {
                                    ownerGameObject = cameraManagedObj.GetField("ownerGameObject");
                                }
                                if (ownerGameObject == null)
                                {
                                    if (camTd?.FindMethod("get_GameObject") != null)
                                    {
                                        ownerGameObject = cameraManagedObj.Call("get_GameObject");
                                    }
                                }
                                if (ownerGameObject != null)
                                {
                                    ManagedObject? gameObj = ownerGameObject as ManagedObject;
                                    if (gameObj != null)
                                    {
                                        camTransform = gameObj.Call("get_Transform") as ManagedObject;
                                    }
                                }
                            }
                            if (camTransform != null)
                            {
                                object? cameraPos = camTransform.Call("get_Position");
                                if (cameraPos != null)
                                {
                                    REFrameworkNET.ValueType? cameraPosValue = cameraPos as REFrameworkNET.ValueType;
                                    if (cameraPosValue != null)
                                    {
                                        // Index 1 of the position vector is its Y component.
                                        object? y = cameraPosValue.Call("get_Item", 1);
                                        if (y != null)
                                        {
                                            _originalCameraY = Convert.ToSingle(y);
                                        }
                                        else
                                        {
                                            // When the indexer returns null, the value is cast to
                                            // via.vec3 and y is read directly; a failing cast is
                                            // ignored.
                                            try
                                            {
                                                via.vec3? cameraVec = cameraPosValue as via.vec3;
                                                if (cameraVec != null)
                                                {
                                                    _originalCameraY = cameraVec.y;
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A throw anywhere in the capture is logged on every call, and the check below
                    // then decides whether to go on.
                    LogInfo("GameState: Error getting camera Y in ApplyCameraHeight: " + ex.Message);
                }

                // Still no base height, so nothing can be adjusted; the warning is written once
                // and suppressed after that by the flag, since this method can run every frame.
                if (!_originalCameraY.HasValue)
                {
                    if (!_cameraHeightAdjustmentLogged)
                    {
                        LogWarning("GameState: ApplyCameraHeight called but _originalCameraY is null - camera may not be available");
                        _cameraHeightAdjustmentLogged = true;
                    }
                    return;
                }
            }

            // Clears the once-only flag; a completed adjustment sets it again at the end of this
            // method.
            _cameraHeightAdjustmentLogged = false; // reset for normal-operation logging

            // The camera and its transform are looked up again on every call rather than cached,
            // so a camera switch is picked up on the next call.
            try
            {
                // Get primary camera
                object? cameraObj = GetPrimaryCamera();
                if (cameraObj == null)
                {
                    return;
                }
                ManagedObject? cameraManagedObj = cameraObj as ManagedObject;
                if (cameraManagedObj == null)
                {
                    return;
                }

                // Try to get transform from camera
                ManagedObject? transformObj = null;
                // Each lookup has its own try, so a throwing call only leaves transformObj null
                // and lets the next fallback try.
                try
                {
                    var camTd = cameraManagedObj.GetTypeDefinition();
                    if (camTd?.FindMethod("get_Transform") != null)
                    {
                        transformObj = cameraManagedObj.Call("get_Transform") as ManagedObject;
                    }
                }
                catch { }

                // Fallback: try to get transform from ownerGameObject
                if (transformObj == null && _isGameReady && _playerManager != null)
                {
                    try
                    {
                        object? ownerGameObject = null;
                        try
                        {
                            var camTd = cameraManagedObj.GetTypeDefinition();
                            if (camTd?.FindField("ownerGameObject") != null)
                            {
                                ownerGameObject = cameraManagedObj.GetField("ownerGameObject");
                            }
                        }
                        catch { }
                        
                        if (ownerGameObject == null)
                        {
                            try
                            {
                                var camTd = cameraManagedObj.GetTypeDefinition();
                                if (camTd?.FindMethod("get_GameObject") != null)
                                {
                                    ownerGameObject = cameraManagedObj.Call("get_GameObject");
                                }
                            }
                            catch { }
                        }

                        if (ownerGameObject != null)
                        {
                            ManagedObject? gameObj = ownerGameObject as ManagedObject;
                            if (gameObj != null)
                            {
                                transformObj = gameObj.Call("get_Transform") as ManagedObject;
                            }
                        }
                    }
                    catch { }
                }

                // Without a transform there is nothing to move; the error is logged only while
                // _cameraTransformErrorLogged is false.
                if (transformObj == null)
                {
                    if (!_cameraTransformErrorLogged)
                    {
                        LogError($"GameState: Could not get camera transform in ApplyCameraHeight");
                        _cameraTransformErrorLogged = true;
                    }
                    return;
                }

                // A transform whose get_Position returns null is asked for its joints, and the
                // first joint's position is used instead.
                object? cameraPosObj = transformObj.Call("get_Position");
                if (cameraPosObj == null)
                {
                    try
                    {
                        object? joints = transformObj.Call("get_Joints");
                        if (joints != null)
                        {
                            // The joint list may come back as a CLR Array or as a managed array
                            // object; index 0 is read either way.
                            Array? jointsArray = joints as Array;
                            // The engine's joint list is a managed array object, read by index
                            object? firstJoint = jointsArray != null && jointsArray.Length > 0
                                ? jointsArray.GetValue(0)
                                : (joints as ManagedObject)?.Call("get_Item", 0);
                            if (firstJoint != null)
                            {
                                ManagedObject? jointManaged = firstJoint as ManagedObject;
                                if (jointManaged != null)
                                {
                                    cameraPosObj = jointManaged.Call("get_Position");
                                }
                            }
                        }
                    }
                    catch { }
                }

                // No position from the transform or its first joint, so this call changes nothing.
                if (cameraPosObj == null)
                {
                    return;
                }

                // camY starts at the captured base height, so if every read below fails the drop
                // is measured from that height.
                float camY = _originalCameraY ?? 0f;
                float camX = 0f;
                float camZ = 0f;

                // Extract current camera Y
                try
                {
                    REFrameworkNET.ValueType? cameraValueType = cameraPosObj as REFrameworkNET.ValueType;
                    if (cameraValueType != null)
                    {
                        try
                        {
                            // get_Item is tried first, then Get, for the Y component.
                            object? yItem = cameraValueType.Call("get_Item", 1) ?? cameraValueType.Call("Get", 1);
                            if (yItem != null)
                            {
                                camY = Convert.ToSingle(yItem);
                            }
                        }
                        catch { }

                        // A Y still equal to the default counts as not read, so the via.vec3 read
                        // and then the reflection read run; when the live Y really equals the base
                        // height they just read the same value again.
                        if (camY == (_originalCameraY ?? 0f))
                        {
                            try
                            {
                                via.vec3? vec = cameraValueType as via.vec3;
                                if (vec != null)
                                {
                                    camY = vec.y;
                                }
                            }
                            catch { }
                        }

                        if (camY == (_originalCameraY ?? 0f))
                        {
                            // Last try for a ValueType: a public instance property named y on the
                            // wrapper's CLR type.
                            System.Reflection.PropertyInfo? yProp = cameraValueType.GetType().GetProperty("y", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            if (yProp != null)
                            {
                                camY = Convert.ToSingle(yProp.GetValue(cameraValueType));
                            }
                        }
                    }
                    else
                    {
                        // A position that is not a ValueType is handled as a managed object and
                        // asked for get_y, then get_Y.
                        ManagedObject? cameraPosManaged = cameraPosObj as ManagedObject;
                        if (cameraPosManaged != null)
                        {
                            object? yVal = cameraPosManaged.Call("get_y") ?? cameraPosManaged.Call("get_Y");
                            if (yVal != null)
                            {
                                camY = Convert.ToSingle(yVal);
                            }
                        }
                    }
                }
                catch { }

                // Camera pull: baseline plus a part that grows as the player shrinks
                float scaleDiff = 1.0f - _targetScale;
                // Drop = 0.4 + 0.7 × (1 − target scale), taken off the Y read in this call; for
                // target scale 0.5 that is 0.4 + 0.35 = 0.75, for 1.0 it is only the 0.4 base.
                float basePull = 0.4f;
                float shrinkPull = scaleDiff * 0.7f;
                float scalePullNormal = basePull + shrinkPull;

                // While aiming, blend toward a much smaller pull
                bool isAiming = IsPlayerAiming();
                // The aiming drop is 20% of the normal drop, capped at 0.08; a 0.75 drop gives
                // 0.15, capped to 0.08, and a 0.4 drop gives exactly 0.08.
                const float aimPreserveFactor = 0.2f;
                float aimPull = Math.Min(scalePullNormal * aimPreserveFactor, 0.08f);

                float targetBlend = isAiming ? 1.0f : 0.0f;
                // _aimBlend moves 5% of the way to 1 (aiming) or 0 (not aiming) on each call:
                // starting from 0 with aim held it reads 0.05, then 0.0975, so the camera eases
                // between the two drops instead of jumping.
                _aimBlend += (targetBlend - _aimBlend) * 0.05f;

                // Linear mix of the two drops by _aimBlend; with blend 0.5, normal 0.75 and aim
                // 0.08 the drop is 0.375 + 0.04 = 0.415.
                float scalePull = scalePullNormal * (1.0f - _aimBlend) + aimPull * _aimBlend;

                float newCameraY = camY - scalePull;

                // Extract current camera XZ for follow behavior
                bool hasDirection = false;
                // X and Z go through the same order of reads as Y, with 0 treated as not read, so
                // a camera sitting exactly at X = 0 or Z = 0 makes the fallbacks run and read that
                // coordinate again.
                try
                {
                    REFrameworkNET.ValueType? cameraValueType = cameraPosObj as REFrameworkNET.ValueType;
                    if (cameraValueType != null)
                    {
                        try
                        {
                            object? xItem = cameraValueType.Call("get_Item", 0) ?? cameraValueType.Call("Get", 0);
                            if (xItem != null) camX = Convert.ToSingle(xItem);
                            object? zItem = cameraValueType.Call("get_Item", 2) ?? cameraValueType.Call("Get", 2);
                            if (zItem != null) camZ = Convert.ToSingle(zItem);
                        }
                        catch { }

                        // Fallback via conversion to via.vec3
                        if (camX == 0f || camZ == 0f)
                        {
                            try
                            {
                                via.vec3? camVec = cameraValueType as via.vec3;
                                if (camVec != null)
                                {
                                    // Only the components still at zero are taken from the
                                    // via.vec3, so a value already read by index is kept.
                                    if (camX == 0f) camX = camVec.x;
                                    if (camZ == 0f) camZ = camVec.z;
                                }
                            }
                            catch { }
                        }

                        if (camX == 0f || camZ == 0f)
                        {
                            try
                            {
                                System.Reflection.PropertyInfo? xProp = cameraValueType.GetType().GetProperty("x", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                if (xProp != null && camX == 0f) camX = Convert.ToSingle(xProp.GetValue(cameraValueType));
                                System.Reflection.PropertyInfo? zProp = cameraValueType.GetType().GetProperty("z", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                                if (zProp != null && camZ == 0f) camZ = Convert.ToSingle(zProp.GetValue(cameraValueType));
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        ManagedObject? cameraPosManaged = cameraPosObj as ManagedObject;
                        // For a managed-object position the getters are tried in lower then upper
                        // case, as for Y above.
                        if (cameraPosManaged != null && (camX == 0f || camZ == 0f))
                        {
                            object? xVal = cameraPosManaged.Call("get_x") ?? cameraPosManaged.Call("get_X");
                            object? zVal = cameraPosManaged.Call("get_z") ?? cameraPosManaged.Call("get_Z");
                            if (xVal != null) camX = Convert.ToSingle(xVal);
                            if (zVal != null) camZ = Convert.ToSingle(zVal);
                        }
                    }
                }
                catch { }

                // Extract player XZ to find the camera-to-player direction
                float playerX = 0f;
                float playerZ = 0f;
                bool hasPlayerXZ = false;
                try
                {
                    // The stored player manager is used; the singleton lookup only runs if that
                    // field is null.
                    object? currentPlayerManager = _playerManager ?? REFrameworkNET.API.GetManagedSingleton("app.ropeway.PlayerManager");
                    if (currentPlayerManager != null)
                    {
                        ManagedObject? playerManagerObj = currentPlayerManager as ManagedObject;
                        if (playerManagerObj != null)
                        {
                            object? currentPlayer = playerManagerObj.Call("get_CurrentPlayer");
                            if (currentPlayer != null)
                            {
                                ManagedObject? playerManagedObj = currentPlayer as ManagedObject;
                                if (playerManagedObj != null)
                                {
                                    object? playerTransform = playerManagedObj.Call("get_Transform");
                                    if (playerTransform != null)
                                    {
                                        ManagedObject? playerTransformObj = playerTransform as ManagedObject;
                                        if (playerTransformObj != null)
                                        {
                                            object? playerPos = playerTransformObj.Call("get_Position");
                                            if (playerPos != null)
                                            {
                                                REFrameworkNET.ValueType? playerValueType = playerPos as REFrameworkNET.ValueType;
                                                if (playerValueType != null)
                                                {
                                                    object? pxItem = playerValueType.Call("get_Item", 0) ?? playerValueType.Call("Get", 0);
                                                    object? pzItem = playerValueType.Call("get_Item", 2) ?? playerValueType.Call("Get", 2);
                                                    if (pxItem != null) playerX = Convert.ToSingle(pxItem);
                                                    if (pzItem != null) playerZ = Convert.ToSingle(pzItem);
                                                    // hasPlayerXZ is set once the player position is a
                                                    // ValueType, even if a component read returned null;
                                                    // that coordinate then stays 0.
                                                    hasPlayerXZ = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                // Compute normalized X/Z direction from camera to player
                float deltaX = 0f;
                float deltaZ = 0f;
                // Horizontal vector from camera to player, normalised; camera at (0, 0) and player
                // at (3, 4) gives length 5 and direction (0.6, 0.8).
                if (hasPlayerXZ)
                {
                    deltaX = playerX - camX;
                    deltaZ = playerZ - camZ;
                    float deltaLen = (float)Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
                    // Below 0.001 length (camera almost straight above the player) there is no
                    // usable direction, so no forward push is computed this call.
                    if (deltaLen > 0.001f)
                    {
                        deltaX /= deltaLen;
                        deltaZ /= deltaLen;
                        hasDirection = true;
                    }
                }

                if (hasDirection)
                {
                    // The stored forward direction also moves 5% toward the new one on each call
                    // and is renormalised to unit length.
                    _aimForwardX += (deltaX - _aimForwardX) * 0.05f;
                    _aimForwardZ += (deltaZ - _aimForwardZ) * 0.05f;
                    float smoothLen = (float)Math.Sqrt(_aimForwardX * _aimForwardX + _aimForwardZ * _aimForwardZ);
                    if (smoothLen > 0.001f)
                    {
                        _aimForwardX /= smoothLen;
                        _aimForwardZ /= smoothLen;
                    }
                    else
                    {
                        // If the smoothed vector collapses, for example when the old and new
                        // directions nearly cancel, it snaps to the new direction rather than
                        // dividing by about zero.
                        _aimForwardX = deltaX;
                        _aimForwardZ = deltaZ;
                    }
                }

                // While aiming, push the camera further along the camera→player XZ line.
                float targetZoomOffset = 0f;
                if (hasDirection)
                {
                    // Push target = (0.18 + 0.15 × (1 − target scale)) × _aimBlend; at scale 0.5
                    // and full blend that is 0.255, and with no direction the target is 0 so the
                    // push eases back out.
                    targetZoomOffset = (0.18f + (scaleDiff * 0.15f)) * _aimBlend;
                }
                // The push also eases 5% per call toward its target, so it never changes all at
                // once.
                _aimZoomOffset += (targetZoomOffset - _aimZoomOffset) * 0.05f;

                // A positive push moves the camera along the camera-to-player line, that is toward
                // the player.
                if (Math.Abs(_aimZoomOffset) > 0.0001f && hasDirection)
                {
                    camX += _aimForwardX * _aimZoomOffset;
                    camZ += _aimForwardZ * _aimZoomOffset;
                }

                // Apply new position (with XZ adjustment)
                via.vec3 newCameraPos = REFrameworkNET.ValueType.New<via.vec3>();
                // The new vector takes the pushed X and Z and the lowered Y; a new via.vec3 is
                // built instead of editing the value that was read.
                newCameraPos.x = camX;
                newCameraPos.y = newCameraY;
                newCameraPos.z = camZ;
                // The whole position is written, so X and Z are set even when they were only read
                // back unchanged.
                transformObj.Call("set_Position", newCameraPos);

                // Also move the first joint to match the translated camera
                try
                {
                    // The first joint is set to the same position; set_Position, setPosition and
                    // setPositionOffset are tried in that order, each failure falling through
                    // silently.
                    object? joints = transformObj.Call("get_Joints");
                    if (joints != null)
                    {
                        ManagedObject? jointsManaged = joints as ManagedObject;
                        if (jointsManaged != null)
                        {
                            object? jointRef = null;
                            try { jointRef = jointsManaged.Call("get_Item", 0); } catch { }
                            if (jointRef == null) { try { jointRef = jointsManaged.Call("Get", 0); } catch { } }

                            if (jointRef != null)
                            {
                                ManagedObject? jointManaged = jointRef as ManagedObject;
                                if (jointManaged != null)
                                {
                                    try { jointManaged.Call("set_Position", newCameraPos); }
                                    catch
                                    {
                                        try { jointManaged.Call("setPosition", newCameraPos); }
                                        catch { try { jointManaged.Call("setPositionOffset", newCameraPos); } catch { } }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only a throw outside those inner tries is logged, such as one from
                    // get_Joints.
                    LogError("GameState: Error setting joint position - " + ex.Message);
                }

                // Verify the set worked
                try
                {
                    object? verifyPos = transformObj.Call("get_Position");
                    if (verifyPos != null)
                    {
                        REFrameworkNET.ValueType? verifyVec = verifyPos as REFrameworkNET.ValueType;
                        if (verifyVec != null)
                        {
                            object? yItem = verifyVec.Call("get_Item", 1) ?? verifyVec.Call("Get", 1);
                            if (yItem != null)
                            {
                                float actualY = Convert.ToSingle(yItem);
                                _ = Math.Abs(actualY - newCameraY);
                            }
                        }
                    }
                }
                catch { }

                // Set after a completed adjustment, so a later missing base height gives no
                // warning at 113 until a call reaches 120 again.
                _cameraHeightAdjustmentLogged = true;
            }
            catch (Exception ex)
            {
                // Any error in the main path not caught inside is logged on every call.
                LogError("GameState: Error adjusting camera height - " + ex.Message);
            }
        }

        /// <summary>
        /// The camera the player sees through: the camera manager's current camera, else its main
        /// one.
        /// </summary>
        private object? GetPrimaryCamera()
        {
            // No camera manager gives null; a null current camera falls back to the main camera.
            var cameraManager = API.GetManagedSingleton("app.ropeway.CameraManager");
            return cameraManager?.Call("get_CurrentCamera") ?? cameraManager?.Call("get_MainCamera");
        }

        /// <summary>
        /// Starts a field-of-view effect: the camera's field of view times the factor (above 1
        /// wider, below 1 narrower) for the duration, and the old one back at the end. A second
        /// one while one runs is refused.
        /// </summary>
        public bool StartFOV(float factor, int durationMs)
        {
            // Refused while the timer is running or when there is no camera that is a
            // ManagedObject; the pattern binds camera for the reads below.
            if (_fovTimer.Active || GetPrimaryCamera() is not ManagedObject camera)
                return false;

            // A camera that gives no field of view ends the start without starting the timer.
            var fov = camera.Call("get_FOV");
            if (fov == null)
                return false;

            // The original is saved before the timer starts so UpdateFOV always has a value to
            // write back; a field of view of 70 with factor 1.5 gives a target of 105.
            _originalFOV = Convert.ToSingle(fov);
            _targetFOV = _originalFOV * factor;
            _fovTimer.Start(durationMs);
            // Applied once here so the change shows before the first per-frame ApplyFOV.
            ApplyFOV();
            LogInfo($"GameState: FOV effect started - Original: {_originalFOV}, Target: {_targetFOV}, Duration: {durationMs}ms");
            return true;
        }

        /// <summary>
        /// Sets the target field of view; called every render frame while the effect runs, since
        /// the game's camera may set its own.
        /// </summary>
        public void ApplyFOV()
        {
            (GetPrimaryCamera() as ManagedObject)?.Call("set_FOV", _targetFOV);
        }

        /// <summary>
        /// Called every motion frame while the effect runs; on the frame the time is up it puts
        /// the old field of view back and returns false.
        /// </summary>
        public bool UpdateFOV(float deltaTime, bool isGameReady, out bool isPaused, out bool justResumed)
        {
            // While Tick returns true the effect goes on and nothing is written here; its pause
            // flags are handed back to the caller unchanged.
            if (_fovTimer.Tick(deltaTime, isGameReady, out isPaused, out justResumed))
                return true;

            (GetPrimaryCamera() as ManagedObject)?.Call("set_FOV", _originalFOV);
            LogInfo($"GameState: FOV effect ended, restored to {_originalFOV}");
            return false;
        }

        /// <summary>
        /// Both request id forms, the int and the string, are stored on the timer and read from it.
        /// </summary>
        public int GetFOVRequestId() => _fovTimer.RequestId;

        public string? GetFOVRequestID() => _fovTimer.RequestID;

        /// <summary>
        /// Both id forms are set together on the timer.
        /// </summary>
        public void SetFOVRequestId(int requestId, string? requestID) => _fovTimer.SetRequest(requestId, requestID);

        /// <summary>
        /// Restore original camera Y position
        /// </summary>
        private void RestoreCameraHeight()
        {
            // Needs both the captured base height and a stored camera transform; without either
            // this does nothing.
            if (!_originalCameraY.HasValue || _cameraTransform == null)
            {
                return;
            }

            try
            {
                ManagedObject? transformObj = _cameraTransform as ManagedObject;
                if (transformObj == null)
                {
                    return;
                }

                // Get current position
                object? posObj = transformObj.Call("get_Position");
                // With no current position there are no X and Z to keep, so nothing is written.
                if (posObj == null)
                {
                    return;
                }

                try
                {
                    // Extract X and Z from current position
                    float x = 0f;
                    float z = 0f;
                    
                    REFrameworkNET.ValueType? posValueType = posObj as REFrameworkNET.ValueType;
                    if (posValueType != null)
                    {
                        try
                        {
                            // Public instance fields named x, then X, are looked up on the
                            // wrapper's CLR type; z and Z follow the same pattern.
                            System.Reflection.FieldInfo? xField = posValueType.GetType().GetField("x", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            if (xField == null)
                            {
                                xField = posValueType.GetType().GetField("X", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            }
                            if (xField != null)
                            {
                                x = Convert.ToSingle(xField.GetValue(posValueType));
                            }
                            
                            System.Reflection.FieldInfo? zField = posValueType.GetType().GetField("z", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            if (zField == null)
                            {
                                zField = posValueType.GetType().GetField("Z", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            }
                            if (zField != null)
                            {
                                z = Convert.ToSingle(zField.GetValue(posValueType));
                            }

                            // A vector without such fields answers by index, as in ApplyCameraHeight
                            if (x == 0f || z == 0f)
                            {
                                // Index 0 is X and index 2 is Z, the same positions used when the
                                // camera was lowered.
                                object? xItem = posValueType.Call("get_Item", 0);
                                object? zItem = posValueType.Call("get_Item", 2);
                                if (xItem != null) x = Convert.ToSingle(xItem);
                                if (zItem != null) z = Convert.ToSingle(zItem);
                            }
                        }
                        catch { }
                    }
                    
                    // Fallback: try to get from managed object
                    if (x == 0f || z == 0f)
                    {
                        ManagedObject? posManagedObj = posObj as ManagedObject;
                        if (posManagedObj != null)
                        {
                            object? xObj = posManagedObj.Call("get_x") ?? posManagedObj.Call("get_X");
                            object? zObj = posManagedObj.Call("get_z") ?? posManagedObj.Call("get_Z");
                            if (xObj != null) x = Convert.ToSingle(xObj);
                            if (zObj != null) z = Convert.ToSingle(zObj);
                        }
                    }

                    // Create new vector with original Y
                    via.vec3 restoredPos = REFrameworkNET.ValueType.New<via.vec3>();
                    // Only the height goes back: X and Z are the current values, so current (2,
                    // 0.9, 5) with a saved 1.6 becomes (2, 1.6, 5); if every read failed, X and Z
                    // stay 0.
                    restoredPos.x = x;
                    restoredPos.y = _originalCameraY.Value;
                    restoredPos.z = z;
                    
                    // Use set_Position method
                    transformObj.Call("set_Position", restoredPos);
                    
                    LogInfo($"GameState: Restored camera Y position to {_originalCameraY.Value}");
                }
                catch (Exception ex)
                {
                    // The inner catch covers the reads and the write; the outer one covers the
                    // transform and position calls above it.
                    LogError($"GameState: Error restoring camera height - " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                LogError($"GameState: Error restoring camera height - " + ex.Message);
            }
        }

        /// <summary>
        /// Restore original scale to player transform
        /// </summary>
        private void RestoreScale()
        {
            // Nothing was saved, so there is nothing to put back.
            if (!_originalScale.HasValue)
            {
                return; // Nothing to restore
            }

            // The player transform comes from GetPlayerTransform; without it the saved scale stays
            // as it is.
            object? transformObj = GetPlayerTransform();
            if (transformObj == null)
            {
                return;
            }

            try
            {
                // The root transform is restored first, then every descendant, all with the same
                // saved value.
                ManagedObject? transformManagedObject = transformObj as ManagedObject;
                if (transformManagedObject == null)
                {
                    return;
                }

                // Restore scale to main transform
                RestoreScaleToTransform(transformManagedObject);

                // Restore scale to all child transforms recursively
                RestoreAllChildrenRecursive(transformManagedObject);

            }
            catch (Exception ex)
            {
                LogError("GameState: Error restoring scale - " + ex.Message);
            }
        }

        /// <summary>
        /// Stop scale effect and restore original scale
        /// </summary>
        public void StopScale()
        {
            // Runs when either the effect is marked active or a saved scale is still present.
            if (!_scaleActive && !_originalScale.HasValue)
            {
                return; // Not active, nothing to restore
            }

            // Restore scale first (before clearing state)
            if (_originalScale.HasValue)
            {
                // The restores read _originalScale, _originalCameraY and _cameraTransform, so they
                // must run before those fields are cleared below.
                LogInfo($"GameState: Stopping scale effect, restoring scale to {_originalScale}");
                RestoreScale();
            }
            
            // Explicitly restore camera height
            if (_originalCameraY.HasValue && _cameraTransform != null)
            {
                // Same two conditions that RestoreCameraHeight checks itself.
                RestoreCameraHeight();
            }

            // Clear state AFTER restoring camera height and scale
            _originalScale = null;
            // A timer of -1 is the value this code uses for permanent, the same value StartSpeed's
            // failure path gives the speed timer.
            _scaleTimer = -1.0f; // Permanent
            _scaleRequestId = 0;
            _scaleRequestID = null;
            _scaleWasPaused = false;
            _scalePausedForLadder = false;
            _scalePausedForMotion = false;
            // Target scale, size type and both pause flags go back to their defaults, so the next
            // effect starts from normal size.
            _targetScale = 1.0f; // Reset to normal scale
            _isGiant = false; // Reset scale type
            _scaleActive = false; // Deactivate effect
            _originalCameraY = null;
            _cameraTransform = null;
            // The aim easing state is zeroed so the next shrink effect starts with no drop blend,
            // no forward push and no stored direction.
            _aimZoomOffset = 0.0f;
            _aimForwardX = 0.0f;
            _aimForwardZ = 0.0f;
            _aimBlend = 0.0f;
        }

        /// <summary>
        /// Recursively restore original scale values to all child transforms
        /// This ensures players retain control over their child transforms
        /// </summary>
        private void RestoreAllChildrenRecursive(ManagedObject transformObj)
        {
            try
            {
                // Get first child transform
                object? firstChildObj = transformObj.Call("get_Child");
                // Children are reached as a linked list: get_Child gives the first one and
                // get_Next each following sibling.
                if (firstChildObj == null)
                {
                    return;
                }

                ManagedObject? firstChildManagedObj = firstChildObj as ManagedObject;
                if (firstChildManagedObj == null)
                {
                    return;
                }

                // Restore scale to first child and recursively restore its children
                ManagedObject? currentChild = firstChildManagedObj;
                // Depth-first order: each child is restored, then its whole subtree, then the next
                // sibling; a root with children A (which has A1) and B is restored as A, A1, B.
                while (currentChild != null)
                {
                    // Restore current child's scale
                    RestoreScaleToTransform(currentChild);
                    
                    // Recursively restore this child's children
                    RestoreAllChildrenRecursive(currentChild);
                    
                    // Get next sibling
                    object? nextSiblingObj = currentChild.Call("get_Next");
                    if (nextSiblingObj == null)
                    {
                        // A null or non-managed sibling ends this level; the caller's own loop
                        // then goes on with its next sibling.
                        break;
                    }
                    
                    currentChild = nextSiblingObj as ManagedObject;
                    if (currentChild == null)
                    {
                        break;
                    }
                }
            }
            catch
            {
                // Silently fail - this is recursive, we don't want to spam logs
            }
        }

        /// <summary>
        /// Restore original scale to a single transform
        /// Helper method to avoid code duplication
        /// </summary>
        private void RestoreScaleToTransform(ManagedObject transformObj)
        {
            try
            {
                // A transform with no local scale is skipped.
                object? scaleObj = transformObj.Call("get_LocalScale");
                if (scaleObj == null)
                {
                    return;
                }

                // Set all components back to original scale
                ManagedObject? scaleManagedObj = scaleObj as ManagedObject;
                if (scaleManagedObj != null)
                {
                    // The same saved value goes to all three axes, so a saved 1.0 gives (1, 1, 1).
                    if (_originalScale.HasValue)
                    {
                        scaleManagedObj.Call("set_x", _originalScale.Value);
                        scaleManagedObj.Call("set_y", _originalScale.Value);
                        scaleManagedObj.Call("set_z", _originalScale.Value);
                    }
                    // The edited object is passed back through set_LocalScale rather than left
                    // edited in place.
                    transformObj.Call("set_LocalScale", scaleManagedObj);
                    return;
                }
                
                // Try as ValueType (if it's a struct)
                REFrameworkNET.ValueType? scaleValueType = scaleObj as REFrameworkNET.ValueType;
                // For a struct scale a new via.vec3 is built and written, rather than editing the
                // returned value.
                if (scaleValueType != null)
                {
                    try
                    {
                        // The components are only filled when a saved scale exists; RestoreScale
                        // only calls this path after checking for one.
                        via.vec3 restoredScale = REFrameworkNET.ValueType.New<via.vec3>();
                        if (_originalScale.HasValue)
                        {
                            restoredScale.x = _originalScale.Value;
                            restoredScale.y = _originalScale.Value;
                            restoredScale.z = _originalScale.Value;
                        }
                        transformObj.Call("set_LocalScale", restoredScale);
                        return;
                    }
                    catch (Exception)
                    {
                        // Silently fail - don't spam logs
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail - don't spam logs
            }
        }

        /// <summary>
        /// Get scale request ID
        /// </summary>
        public int GetScaleRequestId()
        {
            return _scaleRequestId;
        }

        /// <summary>
        /// Get scale request ID (string format)
        /// </summary>
        public string? GetScaleRequestID()
        {
            return _scaleRequestID;
        }

        /// <summary>
        /// Extract ManagedObject from InvokeRet.
        /// </summary>
        private static object? ExtractFromInvokeRet(object? invokeRet)
        {
            try
            {
                // A null input gives null.
                if (invokeRet == null) return null;

                // Case 1: Direct ManagedObject
                if (invokeRet is ManagedObject mo) return mo;

                // Case 2: InvokeRet wrapping a native pointer — use reflection to read `.Ptr`
                var ptrField = invokeRet.GetType().GetField("Ptr", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Other return types are read through a public instance field named Ptr, found by
                // reflection.
                if (ptrField != null)
                {
                    object? ptrVal = ptrField.GetValue(invokeRet);
                    if (ptrVal != null)
                    {
                        ulong retPtr = 0;
                        // The pointer may arrive as nuint, nint or another numeric type; each is
                        // converted to a 64-bit unsigned address.
                        if (ptrVal is nuint n) retPtr = n.ToUInt64();
                        else if (ptrVal is nint p) retPtr = (ulong)p.ToInt64();
                        else retPtr = Convert.ToUInt64(ptrVal);

                        // A zero address gives null.
                        if (retPtr != 0)
                        {
                            // Try converting to ManagedObject
                            var asManaged = ManagedObject.ToManagedObject(retPtr);
                            // A managed object is preferred; otherwise the address is wrapped as a
                            // native object typed as via.Camera, so this fallback fits only camera
                            // pointers.
                            if (asManaged != null) return asManaged;

                            // Fallback: wrap as a NativeObject with camera TypeDefinition
                            var camTd = REFrameworkNET.API.GetTDB()?.FindType("via.Camera");
                            if (camTd != null) return new REFrameworkNET.NativeObject(retPtr, camTd);
                        }
                    }
                }

                // Case 3: Nothing usable
                return null;
            }
            catch (Exception ex)
            {
                // Errors go through the static Logger and give null, the same result as having
                // nothing usable.
                Logger.LogError("GameState: Error extracting from InvokeRet - " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Set scale request ID
        /// </summary>
        public void SetScaleRequestId(int requestId, string requestID)
        {
            _scaleRequestId = requestId;
            _scaleRequestID = requestID;
        }

        /// <summary>
        /// Start speed effect
        /// </summary>
        public bool StartSpeed(float targetSpeed, int durationMs, bool isFast)
        {
            // A second speed effect is refused while one is active.
            if (_speedActive)
            {
                LogError("GameState: Speed effect already active");
                return false;
            }

            try
            {
                // Get current speed
                ManagedObject? playerManager = REFrameworkNET.API.GetManagedSingleton("app.ropeway.PlayerManager");
                // The chain is player manager, then current player condition, then its Motion
                // field; each missing or wrong-typed step logs and returns false before any speed
                // state is set.
                if (playerManager == null)
                {
                    LogError("GameState: Cannot get PlayerManager for speed effect");
                    return false;
                }

                object? playerConditionObj = playerManager.Call("get_CurrentPlayerCondition");
                if (playerConditionObj == null)
                {
                    LogError("GameState: Cannot get CurrentPlayerCondition for speed effect");
                    return false;
                }

                ManagedObject? playerCondition = playerConditionObj as ManagedObject;
                if (playerCondition == null)
                {
                    LogError("GameState: CurrentPlayerCondition is not a ManagedObject");
                    return false;
                }

                object? motionObj = playerCondition.GetField("<Motion>k__BackingField");
                if (motionObj == null)
                {
                    LogError("GameState: Cannot get Motion field for speed effect");
                    return false;
                }

                ManagedObject? motion = motionObj as ManagedObject;
                if (motion == null)
                {
                    LogError("GameState: Motion is not a ManagedObject");
                    return false;
                }

                // Get current play speed (original speed)
                object? currentSpeedObj = motion.Call("get_SecondaryPlaySpeed");
                // The current secondary play speed is saved as the value to restore later; if it
                // cannot be read, 1.0 is assumed.
                if (currentSpeedObj != null)
                {
                    _originalSpeed = Convert.ToSingle(currentSpeedObj);
                }
                else
                {
                    // Fallback to default speed if we can't get current speed
                    _originalSpeed = 1.0f; // Default speed
                    LogInfo($"GameState: Could not get original speed, using default 1.0");
                }

                _targetSpeed = targetSpeed;
                // The duration is kept in seconds: 5000 ms becomes 5.0.
                _speedTimer = durationMs / 1000.0f; // Convert ms to seconds
                _speedActive = true;
                // Active, target and fast flag are all set before the speed is applied right after
                // this.
                _isFast = isFast;

                // Apply speed immediately
                ApplySpeed();

                LogInfo($"GameState: Speed effect started - Original: {_originalSpeed}, Target: {targetSpeed}, Duration: {_speedTimer}s, IsFast: {isFast}");
                return true;
            }
            catch (Exception ex)
            {
                // A throw clears the saved speed and the active flag and sets the timer to -1, so
                // the effect does not count as running; _targetSpeed and _isFast keep whatever was
                // set before the throw.
                LogError("GameState: Error starting speed effect - " + ex.Message);
                _originalSpeed = null;
                _speedTimer = -1.0f;
                _speedActive = false;
                return false;
            }
        }
    }
}
