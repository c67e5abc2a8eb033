/*
 * Decides whether heal, hurt and kill effects may run against the player, and carries them out by
 * calling methods by name on the game's hit-point controller and player condition objects. Most
 * entry points first refresh the cached references through Update, then read _hitPointController,
 * _currentHealth and _maxHealth, and write results back into those fields so later checks see the
 * new state. A kill works through a chain of optional game methods, each probed with FindMethod
 * and then confirmed through IsPlayerDeadNow, and the game-over flow is the last fallback. Timed
 * one-hit KO and invulnerability each keep an EffectTimer that per-frame calls tick, reapplying
 * the effect while time remains and restoring saved values when it ends.
 */
using System;
using System.Threading;
using REFrameworkNET;

namespace RE2DotNet_CC
{
    // Checks whether health effects may run and applies health changes
    // through the game's managed RE Engine objects.
    public partial class GameState
    {
        /// <summary>
        /// Refreshes once and then maps the effect code to its check. "hurt" and "damage" share
        /// CanHurt, and any other code, including an unknown one, only needs the game to be ready
        /// and the player alive. CanHeal and CanHurt call Update again themselves, while CanKill
        /// relies on the refresh done here.
        /// </summary>
        public bool CanExecuteEffect(string effectCode)
        {
            Update();

            return effectCode switch
            {
                "heal" => CanHeal(),
                "hurt" or "damage" => CanHurt(),
                "kill" => CanKill(),
                _ => IsGameReady && IsPlayerAlive,
            };
        }

        /// <summary>
        /// Allows a heal only when the hit-point controller exists and the player is below maximum.
        /// For example, 800 of 1200 passes and 1200 of 1200 fails. An active one-hit KO or
        /// invulnerability blocks a heal even when health is low.
        /// </summary>
        public bool CanHeal()
        {
            Update();
            if (_hitPointController == null)
            {
                LogInfo("CanHeal: HitPointController is null");
                return false;
            }

            // Both values reading zero is taken to mean health was never read, so the check lets
            // the heal be attempted instead of blocking on unknown values; the one-hit KO and
            // invulnerability test below is skipped in that case.
            if (_currentHealth == 0 && _maxHealth == 0)
            {
                LogInfo("CanHeal: Health detection not working, but allowing heal attempt");
                return true;
            }

            if (IsOneHitKO || IsInvulnerable)
            {
                LogInfo($"CanHeal: OneHitKO={IsOneHitKO}, Invulnerable={IsInvulnerable}");
                return false;
            }

            bool canHeal = _currentHealth < _maxHealth;
            LogInfo($"CanHeal: Current={_currentHealth}, Max={_maxHealth}, CanHeal={canHeal}");
            return canHeal;
        }

        /// <summary>
        /// Uses the same gate as CanHeal, but the health test asks whether the player has more than
        /// half of a quarter of maximum left.
        /// </summary>
        public bool CanHurt()
        {
            Update();
            if (_hitPointController == null)
            {
                LogInfo("CanHurt: HitPointController is null");
                return false;
            }

            if (_currentHealth == 0 && _maxHealth == 0)
            {
                LogInfo("CanHurt: Health detection not working, but allowing damage attempt");
                return true;
            }

            if (IsOneHitKO || IsInvulnerable)
            {
                LogInfo($"CanHurt: OneHitKO={IsOneHitKO}, Invulnerable={IsInvulnerable}");
                return false;
            }

            // Worked example: a maximum of 1200 gives damageAmount 300, so the player needs more
            // than 150 to be hurt, and exactly 150 fails. damageAmount is only used for this
            // threshold and the log line.
            var damageAmount = _maxHealth / 4;
            var canHurt = _currentHealth > damageAmount / 2;

            LogInfo($"CanHurt: Current={_currentHealth}, Max={_maxHealth}, DamageAmount={damageAmount}, CanHurt={canHurt}");
            return canHurt;
        }

        /// <summary>
        /// Reads the ready and alive state without calling Update, so when called on its own it
        /// uses whatever the last refresh stored; through CanExecuteEffect that refresh has just
        /// happened. Of the protections, only invulnerability blocks a kill here; one-hit KO does
        /// not.
        /// </summary>
        public bool CanKill()
        {
            if (!IsGameReady)
                return false;

            if (!IsPlayerAlive)
                return false;

            // Check if invincibility is active - if so, don't allow kill
            if (IsInvulnerable)
            {
                LogInfo("CanKill: Invincibility is active, cannot kill");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads one flag of the player's condition, such as "IsPoison" or "IsBurning". A flag
        /// that cannot be read counts as not set.
        /// </summary>
        public bool GetPlayerStatus(string status)
        {
            // The status name is prefixed with get_, so "IsPoison" calls get_IsPoison on the
            // condition object. A null condition, or one that is not a ManagedObject,
            // short-circuits to null before any call is made.
            var value = (_currentPlayerCondition as ManagedObject)?.Call("get_" + status);
            return value != null && Convert.ToBoolean(value);
        }

        /// <summary>
        /// Sets one flag of the player's condition. True means the setter was called.
        /// </summary>
        public bool SetPlayerStatus(string status, bool value)
        {
            // A condition that is null or not a ManagedObject fails the pattern, so the method
            // returns false before any lookup or call.
            if (_currentPlayerCondition is not ManagedObject conditionObj)
                return false;

            try
            {
                // The setter is looked up in the type definition first, so a status the condition
                // type lacks returns false quietly instead of going through the catch block and
                // logging an error.
                if (conditionObj.GetTypeDefinition()?.FindMethod("set_" + status) == null)
                    return false;

                conditionObj.Call("set_" + status, value);
                LogInfo($"GameState: Player {status} set to {value}");
                return true;
            }
            catch (Exception ex)
            {
                LogError($"GameState: Setting {status} failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Moves the player to the requested health by the route that fits the change: a kill
        /// sequence for zero, recovery for a rise, addDamage for a drop, and a direct write when
        /// nothing changes. The non-zero routes return true once they finish; the kill branch
        /// returns true only when the game reports the player dead. _currentHealth and
        /// _isPlayerAlive are updated on each route, so checks made before the next Update already
        /// see the result.
        /// </summary>
        public bool SetHealth(float health)
        {
            Update();
            if (_hitPointController == null)
            {
                LogError("GameState: Cannot set health - HitPointController not available");
                LogError($"GameState: PlayerManager={_playerManager != null}, Condition={_currentPlayerCondition != null}");
                // Try updating again in case it became available
                for (int retry = 0; retry < 3 && _hitPointController == null; retry++)
                {
                    // Each pass refreshes the manager and condition references, which is how
                    // _hitPointController can become non-null. A miss is followed by a 10 ms sleep
                    // on the calling thread, so the three passes block for about 30 ms at most.
                    UpdatePlayerManager();
                    UpdatePlayerCondition();
                    if (_hitPointController != null)
                        break;
                    Thread.Sleep(10);
                }
                if (_hitPointController == null)
                {
                    LogError("GameState: HitPointController still not available after retries");
                    return false;
                }
            }

            try
            {
                
                // Clamps the request to 0 and, when a maximum is known, to that maximum: -50
                // becomes 0, and 1500 with a maximum of 1200 becomes 1200. With _maxHealth at 0
                // there is no upper bound, so the requested value passes through unchanged.
                var hitPoint = Math.Max(0, health);
                if (_maxHealth > 0)
                {
                    hitPoint = Math.Min(hitPoint, _maxHealth);
                }

                LogInfo($"GameState: Setting health to {hitPoint} (requested: {health}, max: {_maxHealth})");
                
                // If setting to 0, kill the player using game's built-in methods
                if (hitPoint == 0)
                {
                    try
                    {
                        // The controller is cast directly, and a failed cast lands in the catch at
                        // the end of this branch. The condition uses as, so it may be null; every
                        // helper called below accepts a null condition.
                        var hitPointObj = (ManagedObject)_hitPointController;
                        var conditionObj = _currentPlayerCondition as ManagedObject;

                        // Check if invincibility is active and disable it before killing
                        try
                        {
                            // Invincible and NoDamage are cleared before any damage is applied. A
                            // flag that reads null counts as off and is left alone, and a throw
                            // here only logs, so the kill continues with the flags as they were.
                            var invincible = hitPointObj.Call("get_Invincible");
                            var noDamage = hitPointObj.Call("get_NoDamage");
                            
                            if (invincible != null && Convert.ToBoolean(invincible))
                            {
                                LogInfo("GameState: Disabling Invincible flag");
                                hitPointObj.Call("set_Invincible", false);
                            }
                            
                            if (noDamage != null && Convert.ToBoolean(noDamage))
                            {
                                LogInfo("GameState: Disabling NoDamage flag");
                                hitPointObj.Call("set_NoDamage", false);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogInfo($"GameState: Could not check/disable invincibility flags - {ex.Message}");
                        }
                        
                        // Get current health
                        var currentHitPoint = hitPointObj.Call("get_CurrentHitPoint");
                        // When the hit points cannot be read, the cached maximum is used in their
                        // place, so an unreadable value normally takes the long path below; with a
                        // cached maximum of 0 it goes to the dead() path instead.
                        var currentHp = currentHitPoint != null ? Convert.ToInt32(currentHitPoint) : (int)_maxHealth;
                        
                        // Tries methods in turn: the poison tick, a DamageParam hit, the player
                        // manager's damage call, then a direct 1 HP plus addDamage with a large
                        // amount, and finally dead() if needed. The DamageParam and player-manager
                        // stages return as soon as IsPlayerDeadNow reports death.
                        if (currentHp > 0)
                        {
                            // HP is above zero. Try poison/damage tick, damage param and player damage,
                            // then set HP to 1 and apply addDamage.
                            
                            if (TryKillViaPoisonAndDamage(hitPointObj, conditionObj))
                            {
                                // The poison stage only logs its outcome; whether or not it
                                // killed, the sequence moves on to the DamageParam stage.
                                if (IsPlayerDeadNow(hitPointObj, conditionObj))
                                {
                                    LogInfo("GameState: Poison/damage tick set dead flags; continuing kill sequence");
                                }
                                LogInfo("GameState: Poison/damage tick ran but player is still alive; continuing kill sequence");
                            }

                            // TryKillViaDamageParamAndHit only reports that the call happened, so
                            // death is confirmed separately before the cached state is marked dead
                            // and the method returns.
                            if (TryKillViaDamageParamAndHit(conditionObj))
                            {
                                if (IsPlayerDeadNow(hitPointObj, conditionObj))
                                {
                                    _currentHealth = 0;
                                    _isPlayerAlive = false;
                                    LogInfo("GameState: Kill sequence completed via DamageParam/onHitDamage");
                                    return true;
                                }
                                LogInfo("GameState: DamageParam/onHitDamage ran but player is still alive; continuing kill sequence");
                            }

                            // Same pattern with the player manager singleton's damage call, which
                            // needs neither the controller nor the condition reference.
                            if (TryKillViaPlayerManagerDamage())
                            {
                                if (IsPlayerDeadNow(hitPointObj, conditionObj))
                                {
                                    _currentHealth = 0;
                                    _isPlayerAlive = false;
                                    LogInfo("GameState: Kill sequence completed via PlayerManager.damageCurrentPlayer");
                                    return true;
                                }
                                LogInfo("GameState: damageCurrentPlayer ran but player is still alive; continuing kill sequence");
                            }

                            // Set HP bar to 1 first
                            hitPointObj.Call("set_CurrentHitPoint", 1);
                            
                            // The kill passes a large positive amount to addDamage.
                            int damageAmount = 999999;
                            // With HP just set to 1, any addDamage the game applies at all is
                            // enough to reach zero. The health read back afterwards only feeds the
                            // log.
                            LogInfo($"GameState: Using addDamage({damageAmount}) to kill player (current HP: {currentHp})");
                            hitPointObj.Call("addDamage", damageAmount);
                            
                            // Check health after addDamage
                            var afterDamageHpRaw = hitPointObj.Call("get_CurrentHitPoint");
                            var afterDamageHp = afterDamageHpRaw != null ? Convert.ToInt32(afterDamageHpRaw) : -1;
                            LogInfo($"GameState: Health after addDamage: {afterDamageHp}");
                            
                            // Ensure CurrentHitPoint is 0
                            hitPointObj.Call("set_CurrentHitPoint", 0);
                            
                            // Check if still not dead - if addDamage didn't kill, force dead()
                            var isDeadRaw = hitPointObj.Call("get_IsDead");
                            // IsDead is read from the controller alone at this point. dead() is
                            // called only when it is false, and IsPlayerDeadNow below also
                            // consults the condition before the return value is decided.
                            var isDead = isDeadRaw != null && Convert.ToBoolean(isDeadRaw);
                            LogInfo($"GameState: IsDead after setting HP to 0: {isDead}");
                            
                            if (!isDead)
                            {
                                LogInfo("GameState: Player not dead after setting HP to 0, calling dead() directly");
                                hitPointObj.Call("dead");
                            }
                            
                            // Final check
                            var finalHpRaw = hitPointObj.Call("get_CurrentHitPoint");
                            // The final HP and IsDead values go to the log only; the return value
                            // comes from IsPlayerDeadNow.
                            var finalHp = finalHpRaw != null ? Convert.ToInt32(finalHpRaw) : -1;
                            var finalIsDeadRaw = hitPointObj.Call("get_IsDead");
                            var finalIsDead = finalIsDeadRaw != null && Convert.ToBoolean(finalIsDeadRaw);
                            LogInfo($"GameState: Final state - HP: {finalHp}, IsDead: {finalIsDead}");
                            
                            if (IsPlayerDeadNow(hitPointObj, conditionObj))
                            {
                                _currentHealth = 0;
                                _isPlayerAlive = false;
                                LogInfo("GameState: Kill sequence completed");
                                return true;
                            }

                            LogInfo("GameState: Kill sequence finished but player is still alive");
                            return false;
                        }
                        else
                        {
                            // Already at 0 HP, just call dead()
                            LogInfo("GameState: Player already at 0 HP, just calling dead()");
                            // At 0 HP or below, only dead() is tried, with no damage stages, and
                            // the result again depends on the game confirming death.
                            hitPointObj.Call("dead");

                            if (IsPlayerDeadNow(hitPointObj, conditionObj))
                            {
                                _currentHealth = 0;
                                _isPlayerAlive = false;
                                LogInfo("GameState: Kill sequence completed (already at 0 HP)");
                                return true;
                            }

                            LogInfo("GameState: Player still alive after dead() call at 0 HP");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any throw in the kill sequence lands here. HP is written to 0 and dead()
                        // called inside a separate try, and the return still depends on the game
                        // confirming death, so a failed fallback gives false instead of throwing.
                        LogError($"GameState: Error in kill sequence - {ex.Message}, falling back to set_CurrentHitPoint");
                        try
                        {
                            ((ManagedObject)_hitPointController).Call("set_CurrentHitPoint", 0);
                            ((ManagedObject)_hitPointController).Call("dead");
                        }
                        catch (Exception fallbackEx)
                        {
                            LogError($"GameState: Fallback also failed - {fallbackEx.Message}");
                        }

                        var conditionObjFallback = _currentPlayerCondition as ManagedObject;
                        if (IsPlayerDeadNow((ManagedObject)_hitPointController, conditionObjFallback))
                        {
                            _currentHealth = 0;
                            _isPlayerAlive = false;
                            return true;
                        }
                        return false;
                    }
                }
                
                // For non-zero health, use recovery/damage methods
                if (hitPoint > _currentHealth)
                {
                    // Increasing health - use recovery method
                    int amount = (int)(hitPoint - _currentHealth);
                    // The rise is truncated to an int for recovery: 400.0 to 1000.0 passes 600,
                    // and 400.0 to 650.7 passes 250. The cache takes the requested value without
                    // reading the game back, and a throwing recovery falls back to writing the
                    // value directly.
                    try
                    {
                        LogInfo($"GameState: Using recovery({amount}) to heal player");
                        ((ManagedObject)_hitPointController).Call("recovery", amount);
                        _currentHealth = hitPoint;
                        _isPlayerAlive = _currentHealth > 0;
                    }
                    catch (Exception ex)
                    {
                        LogError($"GameState: Error using recovery method - {ex.Message}, falling back to set_CurrentHitPoint");
                        ((ManagedObject)_hitPointController).Call("set_CurrentHitPoint", hitPoint);
                        _currentHealth = hitPoint;
                        _isPlayerAlive = _currentHealth > 0;
                    }
                }
                else if (hitPoint < _currentHealth)
                {
                    // Decreasing health - use addDamage method
                    int damageAmount = (int)(_currentHealth - hitPoint);
                    // The difference is truncated here too. From 300.0 to 150.5, addDamage
                    // receives 149.
                    try
                    {
                        // Check if invincibility is active and disable it
                        try
                        {
                            // Both protection flags are cleared before addDamage, as in the kill
                            // branch, and a failure here only logs, so the damage still goes
                            // ahead.
                            var invincible = ((ManagedObject)_hitPointController).Call("get_Invincible");
                            var noDamage = ((ManagedObject)_hitPointController).Call("get_NoDamage");
                            
                            if (invincible != null && Convert.ToBoolean(invincible))
                            {
                                LogInfo("GameState: Disabling Invincible flag for damage");
                                ((ManagedObject)_hitPointController).Call("set_Invincible", false);
                            }
                            
                            if (noDamage != null && Convert.ToBoolean(noDamage))
                            {
                                LogInfo("GameState: Disabling NoDamage flag for damage");
                                ((ManagedObject)_hitPointController).Call("set_NoDamage", false);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogInfo($"GameState: Could not check/disable invincibility flags for damage - {ex.Message}");
                        }
                        
                        LogInfo($"GameState: Using addDamage({damageAmount}) to damage player");
                        ((ManagedObject)_hitPointController).Call("addDamage", damageAmount);
                        
                        // Verify the health was set correctly
                        var currentHitPointVal = ((ManagedObject)_hitPointController).Call("get_CurrentHitPoint");
                        // The controller is read back after addDamage. When its value differs from
                        // the target by more than 1, for example 100 against an expected 150, the
                        // target is written directly and read again. An unreadable value counts as
                        // the target itself, so it never triggers the direct write.
                        var actualHealth = currentHitPointVal != null ? Convert.ToSingle(currentHitPointVal) : hitPoint;
                        
                        if (Math.Abs(actualHealth - hitPoint) > 1.0f)
                        {
                            // If the method didn't set it correctly, try setting directly as fallback
                            LogInfo($"GameState: addDamage resulted in {actualHealth}, expected {hitPoint}, using direct set as fallback");
                            ((ManagedObject)_hitPointController).Call("set_CurrentHitPoint", hitPoint);
                            
                            // Re-verify
                            currentHitPointVal = ((ManagedObject)_hitPointController).Call("get_CurrentHitPoint");
                            actualHealth = currentHitPointVal != null ? Convert.ToSingle(currentHitPointVal) : hitPoint;
                        }
                        
                        // The cache takes what the game reported rather than the requested value,
                        // so _isPlayerAlive follows the actual hit points.
                        _currentHealth = actualHealth;
                        _isPlayerAlive = _currentHealth > 0;
                    }
                    catch (Exception ex)
                    {
                        // If addDamage or one of the reads throws, the target is written directly
                        // and cached as given.
                        LogError($"GameState: Error using addDamage method - {ex.Message}, falling back to set_CurrentHitPoint");
                        ((ManagedObject)_hitPointController).Call("set_CurrentHitPoint", hitPoint);
                        _currentHealth = hitPoint;
                        _isPlayerAlive = _currentHealth > 0;
                    }
                }
                else
                {
                    // Same value - set it directly
                    ((ManagedObject)_hitPointController).Call("set_CurrentHitPoint", hitPoint);
                    // The write happens even though the cached health already matches, so the
                    // game's value is set to the target even when it had drifted from the cache.
                    _currentHealth = hitPoint;
                    _isPlayerAlive = _currentHealth > 0;
                }

                LogInfo($"GameState: Health set successfully - Current: {_currentHealth}, Alive: {_isPlayerAlive}");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception outside the inner handlers, including a failed cast of the
                // controller in the non-zero routes, is logged with its type and stack and
                // reported as false.
                LogError($"GameState: Error setting health - {ex.Message}");
                LogError($"GameState: Exception type: {ex.GetType().Name}");
                LogError($"GameState: Stack trace: {ex.StackTrace}");
                return false;
            }
        }
        
        /// <summary>
        /// Kills the player by trying the available routes until one is confirmed, with the
        /// game-over flow as the last fallback. It returns true when death was confirmed or the
        /// game-over flow was started. Unlike SetHealth, it does not look at cached health first.
        /// On success it clears enemies through EnemySpawnManager.ClearAll and marks the cached
        /// state dead.
        /// </summary>
        public bool ForceKillPlayer()
        {
            Update();
            if (_hitPointController == null)
            {
                // Same three-pass refresh as in SetHealth, with up to about 30 ms of sleeping on
                // the calling thread.
                for (int retry = 0; retry < 3 && _hitPointController == null; retry++)
                {
                    UpdatePlayerManager();
                    UpdatePlayerCondition();
                    if (_hitPointController != null)
                        break;
                    Thread.Sleep(10);
                }
                if (_hitPointController == null)
                {
                    LogError("GameState: ForceKillPlayer failed - HitPointController not available");
                    return false;
                }
            }

            var hitPointObj = (ManagedObject)_hitPointController;
            var conditionObj = _currentPlayerCondition as ManagedObject;

            LogInfo("GameState: ForceKillPlayer starting");

            try
            {
                // Disable invincibility first
                try
                {
                    // Protection flags are cleared first. The empty catch lets the kill go on if
                    // the controller lacks or rejects them.
                    var invincible = hitPointObj.Call("get_Invincible");
                    var noDamage = hitPointObj.Call("get_NoDamage");
                    if (invincible != null && Convert.ToBoolean(invincible))
                        hitPointObj.Call("set_Invincible", false);
                    if (noDamage != null && Convert.ToBoolean(noDamage))
                        hitPointObj.Call("set_NoDamage", false);
                }
                catch { }

                // Clear poison
                try
                {
                    // Poison is switched off here; the poison stage further down may switch it on
                    // again for its own tick.
                    if (conditionObj != null)
                    {
                        var conditionType = conditionObj.GetTypeDefinition();
                        if (conditionType?.FindMethod("set_IsPoison") != null)
                            conditionObj.Call("set_IsPoison", false);
                    }
                }
                catch { }

                // dead carries the outcome from stage to stage, and each later stage runs only
                // while it is still false.
                bool dead = false;
                bool gameOverTriggered = false;

                // Condition-level death actions, then the damage-based kill attempts.
                TryKillViaConditionDeadAction(conditionObj);

                // The condition death actions run first and their result is not checked. The
                // DamageParam hit follows, and only a confirmed death stops the later stages.
                if (TryKillViaDamageParamAndHit(conditionObj))
                {
                    dead = IsPlayerDeadNow(hitPointObj, conditionObj);
                    if (dead)
                        LogInfo("GameState: Kill sequence completed via DamageParam/onHitDamage");
                }

                if (!dead && TryKillViaAddDamageHitPoint(conditionObj))
                {
                    dead = IsPlayerDeadNow(hitPointObj, conditionObj);
                    if (dead)
                        LogInfo("GameState: Kill sequence completed via addDamageHitPoint");
                }

                if (!dead && TryKillViaPlayerManagerDamage())
                {
                    dead = IsPlayerDeadNow(hitPointObj, conditionObj);
                    if (dead)
                        LogInfo("GameState: Kill sequence completed via PlayerManager.damageCurrentPlayer");
                }

                if (!dead && TryKillViaPoisonAndDamage(hitPointObj, conditionObj))
                {
                    dead = IsPlayerDeadNow(hitPointObj, conditionObj);
                    if (dead)
                        LogInfo("GameState: Kill sequence completed via poison/damage tick");
                }

                // Last direct attempt: a huge addDamage only when HP still reads above zero, then
                // HP forced to 0, then checkDead and dead through TryForceDead. A plain dead() is
                // tried only when TryForceDead did not report death.
                if (!dead)
                {
                    var currentHp = hitPointObj.Call("get_CurrentHitPoint");
                    if (currentHp != null && Convert.ToInt32(currentHp) > 0)
                    {
                        int damage = 999999;
                        LogInfo($"GameState: Using addDamage({damage}) to kill player");
                        hitPointObj.Call("addDamage", damage);
                    }
                    hitPointObj.Call("set_CurrentHitPoint", 0);

                    if (!TryForceDead(hitPointObj))
                    {
                        if (hitPointObj.GetTypeDefinition()?.FindMethod("dead") != null)
                            hitPointObj.Call("dead");
                    }

                    dead = IsPlayerDeadNow(hitPointObj, conditionObj);
                }

                // Fall back to the game-over flow when the player is still alive.
                if (!dead)
                {
                    // A game-over flow that was started counts as a completed kill even though no
                    // death flag was confirmed, so dead can be true without IsDead.
                    gameOverTriggered = TryTriggerGameOverFlow();
                    dead = gameOverTriggered;
                }

                if (dead)
                {
                    try
                    {
                        // Enemy clearing runs only after success, and a failure there is
                        // swallowed, so it cannot turn a kill into a false result.
                        EnemySpawnManager.ClearAll();
                    }
                    catch { }

                    _currentHealth = 0;
                    _isPlayerAlive = false;
                }

                LogInfo($"GameState: ForceKillPlayer completed - dead={dead}, gameOver={gameOverTriggered}");
                return dead;
            }
            catch (Exception ex)
            {
                LogError($"GameState: ForceKillPlayer failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Calls every death method and death setter that the condition type offers, not just the
        /// first one found, so several may run in one pass. It returns true when at least one was
        /// called, which says nothing about whether the player died. A throw partway stops the rest
        /// and returns false, even if earlier calls already ran.
        /// </summary>
        private bool TryKillViaConditionDeadAction(ManagedObject? conditionObj)
        {
            if (conditionObj == null)
                return false;

            try
            {
                var conditionType = conditionObj.GetTypeDefinition();
                if (conditionType == null)
                    return false;

                // Death methods and setters called on the condition object when present.
                string[] deadMethods = new[] { "dead", "requestDead", "forceDead", "onDead", "onDeath" };
                bool invoked = false;

                foreach (var methodName in deadMethods)
                {
                    if (conditionType.FindMethod(methodName) != null)
                    {
                        conditionObj.Call(methodName);
                        invoked = true;
                    }
                }

                string[] deadSetters = new[] { "set_IsDead", "set_Dead", "set_isDead" };
                foreach (var setterName in deadSetters)
                {
                    if (conditionType.FindMethod(setterName) != null)
                    {
                        conditionObj.Call(setterName, true);
                        invoked = true;
                    }
                }

                if (invoked)
                {
                    LogInfo("GameState: Called SurvivorCondition death actions");
                }

                return invoked;
            }
            catch (Exception ex)
            {
                LogInfo($"GameState: SurvivorCondition death actions failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Passes 999999 to the condition's addDamageHitPoint when the type has it; true means the
        /// call was made, not that the player died.
        /// </summary>
        private bool TryKillViaAddDamageHitPoint(ManagedObject? conditionObj)
        {
            if (conditionObj == null)
                return false;

            try
            {
                if (conditionObj.GetTypeDefinition()?.FindMethod("addDamageHitPoint") == null)
                    return false;

                conditionObj.Call("addDamageHitPoint", 999999);
                return true;
            }
            catch (Exception ex)
            {
                LogInfo($"GameState: addDamageHitPoint kill failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Hands the condition's onHitDamage a new DamageParam carrying a lethal amount. True means
        /// the call was made, not that the player died.
        /// </summary>
        private bool TryKillViaDamageParamAndHit(ManagedObject? conditionObj)
        {
            if (conditionObj == null)
                return false;

            try
            {
                if (conditionObj.GetTypeDefinition()?.FindMethod("onHitDamage") == null)
                    return false;

                // The DamageParam is created by name through the type database. A missing type or
                // a failed instance gives null and false before onHitDamage is reached.
                var damageParam = TDB.Get()?.FindType("app.ropeway.DamageParam")?.CreateInstance(0);
                if (damageParam == null)
                    return false;

                // Only the damage amount is set on the new parameter; every other field keeps
                // whatever CreateInstance produced.
                damageParam.Call("set_Damage", 999999);
                conditionObj.Call("onHitDamage", damageParam);
                return true;
            }
            catch (Exception ex)
            {
                LogInfo($"GameState: DamageParam/onHitDamage kill failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Looks the player manager up as a singleton on each call instead of using a cached
        /// reference. Like the other Try helpers, true means the call was made.
        /// </summary>
        private bool TryKillViaPlayerManagerDamage()
        {
            try
            {
                var playerManager = API.GetManagedSingleton("app.ropeway.PlayerManager") as ManagedObject;
                if (playerManager == null)
                    return false;

                if (playerManager.GetTypeDefinition()?.FindMethod("damageCurrentPlayer") == null)
                    return false;

                playerManager.Call("damageCurrentPlayer", 999999);
                return true;
            }
            catch (Exception ex)
            {
                LogInfo($"GameState: damageCurrentPlayer kill failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Moves the main flow manager toward game over through the first path its type supports,
        /// and returns true once a path was started. It neither waits for the game to report being
        /// in game over nor requires it.
        /// </summary>
        private bool TryTriggerGameOverFlow()
        {
            try
            {
                // The cached manager is refreshed when it is missing, and the singleton lookup by
                // name covers the case where the refresh still leaves it unset.
                if (_mainFlowManager == null)
                    UpdateMainFlowManager();

                var flowManager = _mainFlowManager as ManagedObject ??
                                  API.GetManagedSingleton("app.ropeway.gamemastering.MainFlowManager") as ManagedObject;
                if (flowManager == null)
                    return false;

                var flowType = flowManager.GetTypeDefinition();
                if (flowType == null)
                    return false;

                // The game-over and continue switches are turned on before any path is chosen, so
                // each later path runs with them set where the type has them.
                if (flowType.FindMethod("set_UseGameOver") != null)
                    flowManager.Call("set_UseGameOver", true);

                if (flowType.FindMethod("set_UseContinue") != null)
                    flowManager.Call("set_UseContinue", true);

                bool configured = false;

                // Primary path: MainFlowManager.requestSceneInSaveDataActor.
                if (flowType.FindMethod("requestSceneInSaveDataActor") != null)
                {
                    // When this method exists it is the only path taken: the method returns true
                    // straight away, without touching the GameOver flow or checking the result.
                    flowManager.Call("requestSceneInSaveDataActor");
                    return true;
                }

                // The GameOver flow object comes from a getter if the type has one, otherwise from
                // a field. A value that is not itself a ManagedObject goes through
                // ExtractFromInvokeRet and is used only if that yields one.
                ManagedObject? gameOverFlow = null;
                if (flowType.FindMethod("get_GameOver") != null)
                {
                    var gameOverValue = flowManager.Call("get_GameOver");
                    gameOverFlow = gameOverValue as ManagedObject ?? ExtractFromInvokeRet(gameOverValue) as ManagedObject;
                }
                else
                {
                    var gameOverValue = flowManager.GetField("GameOver");
                    gameOverFlow = gameOverValue as ManagedObject ?? ExtractFromInvokeRet(gameOverValue) as ManagedObject;
                }

                if (gameOverFlow != null)
                {
                    // The flow's continue, exit-wait and end flags are set before setup. The setup
                    // variant is the first of setupSimple, setupWhite and setup that the type
                    // offers, and only a setup that ran marks the flow configured.
                    var gameOverType = gameOverFlow.GetTypeDefinition();
                    if (gameOverType?.FindMethod("set_CacheIsContinue") != null)
                        gameOverFlow.Call("set_CacheIsContinue", true);

                    if (gameOverType?.FindMethod("set_WaitToExitFlow") != null)
                        gameOverFlow.Call("set_WaitToExitFlow", false);

                    if (gameOverType?.FindMethod("set_IsNeedEnd") != null)
                        gameOverFlow.Call("set_IsNeedEnd", false);

                    if (gameOverType?.FindMethod("setupSimple") != null)
                    {
                        gameOverFlow.Call("setupSimple", app.ropeway.gui.GameOverFadeBehavior.Type.KEEP_SCREEN_BLACK, null);
                        configured = true;
                    }
                    else if (gameOverType?.FindMethod("setupWhite") != null)
                    {
                        gameOverFlow.Call("setupWhite", app.ropeway.gui.GameOverFadeBehavior.Type.KEEP_SCREEN_BLACK, null);
                        configured = true;
                    }
                    else if (gameOverType?.FindMethod("setup") != null)
                    {
                        gameOverFlow.Call("setup");
                        configured = true;
                    }

                    if (configured)
                    {
                        // The exit flow, the forced state and the update call follow only after a
                        // setup ran, so a flow object without any setup method is left as it was
                        // apart from its three flags.
                        if (gameOverType?.FindMethod("setupExitFlow") != null)
                            gameOverFlow.Call("setupExitFlow", false);
                    }

                    if (configured)
                    {
                        if (gameOverType?.FindMethod("set_StateValue") != null)
                        {
                            // The state is written through whichever of the two setters exists,
                            // and update is then called once directly afterwards.
                            gameOverFlow.Call("set_StateValue", app.ropeway.gamemastering.GameOverFlow.State.READY_TO_INITIALIZE_SIMPLE);
                            LogInfo("GameState: GameOverFlow state forced to INITIALIZE_SIMPLE");
                        }
                        else if (gameOverType?.FindMethod("setStateValue") != null)
                        {
                            gameOverFlow.Call("setStateValue", app.ropeway.gamemastering.GameOverFlow.State.READY_TO_INITIALIZE_SIMPLE);
                            LogInfo("GameState: GameOverFlow state forced to INITIALIZE_SIMPLE");
                        }

                        if (gameOverType?.FindMethod("update") != null)
                            gameOverFlow.Call("update");
                    }
                }

                // Fallback: direct flow methods when the GameOver flow could not be configured.
                if (!configured)
                {
                    // When no GameOver flow was set up, the manager's own go methods are tried in
                    // the order simple, white, plain, and the first one present is called.
                    if (flowType.FindMethod("goGameOverSimple") != null)
                    {
                        flowManager.Call("goGameOverSimple");
                        configured = true;
                    }
                    else if (flowType.FindMethod("goGameOverWhite") != null)
                    {
                        flowManager.Call("goGameOverWhite");
                        configured = true;
                    }
                    else if (flowType.FindMethod("goGameOver") != null)
                    {
                        flowManager.Call("goGameOver");
                        configured = true;
                    }
                }

                // IsInGameOver is read only for the log and does not change the result.
                if (configured && flowType.FindMethod("get_IsInGameOver") != null)
                {
                    var inGameOver = flowManager.Call("get_IsInGameOver");
                    var inGameOverBool = inGameOver != null && Convert.ToBoolean(inGameOver);
                    LogInfo($"GameState: GameOver triggered - IsInGameOver={inGameOverBool}");
                }

                return configured;
            }
            catch (Exception ex)
            {
                LogInfo($"GameState: GameOver trigger failed - {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sets HP to 1, turns poison on and runs one poison update on the condition where those
        /// methods exist, then applies 1 point of addDamage, so a working damage path takes HP from
        /// 1 to 0. It returns true when the controller reports death, or when HP reads zero or less
        /// and TryForceDead then confirms it. Otherwise, and on any throw, it returns false with HP
        /// left wherever these steps put it.
        /// </summary>
        private bool TryKillViaPoisonAndDamage(ManagedObject hitPointObj, ManagedObject? conditionObj)
        {
            try
            {
                hitPointObj.Call("set_CurrentHitPoint", 1);

                if (conditionObj != null)
                {
                    var conditionType = conditionObj.GetTypeDefinition();
                    if (conditionType?.FindMethod("set_IsPoison") != null)
                        conditionObj.Call("set_IsPoison", true);

                    if (conditionType?.FindMethod("updatePoisonDamage") != null)
                        conditionObj.Call("updatePoisonDamage");
                }

                hitPointObj.Call("addDamage", 1);

                if (IsHitPointDead(hitPointObj))
                    return true;

                var hp = hitPointObj.Call("get_CurrentHitPoint");
                if (hp != null && Convert.ToInt32(hp) <= 0 && TryForceDead(hitPointObj))
                    return true;
            }
            catch (Exception ex)
            {
                LogInfo($"GameState: Poison/damage tick kill failed - {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// A null IsDead counts as alive; Convert.ToBoolean is only reached for a non-null value.
        /// </summary>
        private static bool IsHitPointDead(ManagedObject hitPointObj)
        {
            var deadVal = hitPointObj.Call("get_IsDead");
            return deadVal != null && Convert.ToBoolean(deadVal);
        }

        /// <summary>
        /// Dead when the hit-point controller says so, or else when the condition (which may be
        /// null) reports IsDead. A failed read counts as alive.
        /// </summary>
        private bool IsPlayerDeadNow(ManagedObject hitPointObj, ManagedObject? conditionObj)
        {
            try
            {
                if (IsHitPointDead(hitPointObj))
                    return true;

                var conditionDead = conditionObj != null ? conditionObj.Call("get_IsDead") : null;
                return conditionDead != null && Convert.ToBoolean(conditionDead);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls checkDead with 999999 and then dead, each only if the type has it, and reports the
        /// controller's IsDead afterwards. Any throw reports false.
        /// </summary>
        private static bool TryForceDead(ManagedObject hitPointObj)
        {
            try
            {
                var type = hitPointObj.GetTypeDefinition();
                if (type?.FindMethod("checkDead") != null)
                    hitPointObj.Call("checkDead", 999999);

                if (type?.FindMethod("dead") != null)
                    hitPointObj.Call("dead");

                return IsHitPointDead(hitPointObj);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts one-hit KO: the player's hit points stay at 1 for the duration, and the hit
        /// points from before come back at the end if the player is still alive. A second one
        /// while one runs is refused.
        /// </summary>
        public bool StartOHKO(int durationMs)
        {
            // Besides an active timer, a missing controller or unreadable hit points refuse the
            // start before the timer begins, so nothing has to be undone.
            if (_ohkoTimer.Active || _hitPointController is not ManagedObject hitPoint)
                return false;

            var currentHitPoint = hitPoint.Call("get_CurrentHitPoint");
            if (currentHitPoint == null)
                return false;

            // The saved value is what UpdateOHKO writes back later; for example, 900 saved here
            // comes back as 900 when the timer ends with the player above 0.
            _ohkoOriginalHitPoint = Convert.ToInt32(currentHitPoint);
            _ohkoTimer.Start(durationMs);
            // Applied once right away, so the player is at 1 before the first frame tick.
            ApplyOHKO(hitPoint);
            LogInfo($"GameState: OHKO started - Original HP: {_ohkoOriginalHitPoint}, Duration: {durationMs}ms");
            return true;
        }

        /// <summary>
        /// Called every motion frame while one-hit KO runs: holds the hit points at 1, and on the
        /// frame the time is up puts the old hit points back and returns false.
        /// </summary>
        public bool UpdateOHKO(float deltaTime, bool isGameReady, out bool isPaused, out bool justResumed)
        {
            // The timer ticks even without a controller, so the effect still runs out on time;
            // with no controller nothing is held or restored.
            var stillActive = _ohkoTimer.Tick(deltaTime, isGameReady, out isPaused, out justResumed);
            if (_hitPointController is not ManagedObject hitPoint)
                return stillActive;

            // While time remains, including paused frames, hit points above 1 are pushed back to 1
            // on each call, which also undoes any healing during the effect. On the ending frame,
            // a null hit-point read converts to 0 and so leaves the value untouched, the same as
            // for a dead player.
            if (stillActive)
            {
                ApplyOHKO(hitPoint);
            }
            else if (Convert.ToInt32(hitPoint.Call("get_CurrentHitPoint")) > 0)
            {
                // A player the one hit killed stays dead.
                hitPoint.Call("set_CurrentHitPoint", _ohkoOriginalHitPoint);
                LogInfo($"GameState: OHKO ended, HP restored to {_ohkoOriginalHitPoint}");
            }
            return stillActive;
        }

        private static void ApplyOHKO(ManagedObject hitPoint)
        {
            // Only lowers the value: hit points of 1 or less, including 0 after a kill, are left
            // as they are, so a dead player is not brought back to 1.
            if (Convert.ToInt32(hitPoint.Call("get_CurrentHitPoint")) > 1)
                hitPoint.Call("set_CurrentHitPoint", 1);
        }

        /// <summary>
        /// The integer and string request identifiers are stored side by side on the timer and
        /// handed back unchanged.
        /// </summary>
        public int GetOHKORequestId() => _ohkoTimer.RequestId;

        public string? GetOHKORequestID() => _ohkoTimer.RequestID;

        public void SetOHKORequestId(int requestId, string? requestID) => _ohkoTimer.SetRequest(requestId, requestID);

        /// <summary>
        /// Starts invulnerability: the hit-point controller's Invincible and NoDamage flags are set
        /// for the duration and their old values come back at the end. A second one while one runs
        /// is refused.
        /// </summary>
        public bool StartInvincibility(int durationMs)
        {
            if (_invulTimer.Active || _hitPointController is not ManagedObject hitPoint)
                return false;

            // Convert.ToBoolean turns a null read into false, so a flag that cannot be read is
            // restored as false at the end.
            _originalInvincible = Convert.ToBoolean(hitPoint.Call("get_Invincible"));
            _originalNoDamage = Convert.ToBoolean(hitPoint.Call("get_NoDamage"));
            _invulTimer.Start(durationMs);
            SetInvincibilityFlags(hitPoint, true, true);
            LogInfo($"GameState: Invincibility started - Duration: {durationMs}ms");
            return true;
        }

        /// <summary>
        /// Called every motion frame while invulnerability runs: keeps both flags set, and on the
        /// frame the time is up puts their old values back and returns false.
        /// </summary>
        public bool UpdateInvincibility(float deltaTime, bool isGameReady, out bool isPaused, out bool justResumed)
        {
            // Paused frames still reapply both flags, since Tick returns true while paused. On the
            // ending frame, the values saved by StartInvincibility are written back.
            var stillActive = _invulTimer.Tick(deltaTime, isGameReady, out isPaused, out justResumed);
            if (_hitPointController is ManagedObject hitPoint)
            {
                if (stillActive)
                    SetInvincibilityFlags(hitPoint, true, true);
                else
                    SetInvincibilityFlags(hitPoint, _originalInvincible, _originalNoDamage);
            }
            return stillActive;
        }

        /// <summary>
        /// Invincible is written before NoDamage, so a throw on the first write leaves the second
        /// unwritten.
        /// </summary>
        private static void SetInvincibilityFlags(ManagedObject hitPoint, bool invincible, bool noDamage)
        {
            hitPoint.Call("set_Invincible", invincible);
            hitPoint.Call("set_NoDamage", noDamage);
        }

        public int GetInvincibilityRequestId() => _invulTimer.RequestId;

        public string? GetInvincibilityRequestID() => _invulTimer.RequestID;

        public void SetInvincibilityRequestId(int requestId, string? requestID) => _invulTimer.SetRequest(requestId, requestID);

        /// <summary>
        /// The countdown of one timed effect (one-hit KO, invulnerability, field of view, enemy size
        /// and speed) and the Crowd Control request that owns it. Time passes only on ready frames.
        /// Tick reports the pause on every not-ready frame and the resume on the first ready frame
        /// after one.
        /// </summary>
        private sealed class EffectTimer
        {
            /// <summary>
            /// Seconds left, set from milliseconds in Start and reduced by each ready frame's
            /// deltaTime, which therefore has to be in seconds.
            /// </summary>
            private float _remaining;

            public bool Active { get; private set; }
            public bool Paused { get; private set; }
            public int RequestId { get; private set; }
            public string? RequestID { get; private set; }

            /// <summary>
            /// Restarting overwrites the time left and clears the pause without touching the
            /// request identifiers, which SetRequest sets separately. For example, 15000 ms becomes
            /// 15.0 seconds, about 900 frames at 60 ready frames per second.
            /// </summary>
            public void Start(long durationMs)
            {
                _remaining = durationMs / 1000f;
                Paused = false;
                Active = true;
            }

            public void SetRequest(int requestId, string? requestID)
            {
                RequestId = requestId;
                RequestID = requestID;
            }

            /// <summary>True while time is left; false on the frame it runs out.</summary>
            public bool Tick(float deltaTime, bool isGameReady, out bool isPaused, out bool justResumed)
            {
                // Pause state is recorded before any time is counted. A not-ready frame returns
                // true with the time untouched, and the first ready frame after it sets
                // justResumed, because Paused still holds the previous frame's value when it is
                // read. Example: the sequence ready, not ready, not ready, ready gives justResumed
                // only on the fourth call.
                isPaused = !isGameReady;
                justResumed = isGameReady && Paused;
                Paused = isPaused;
                if (isPaused)
                    return true;

                _remaining -= deltaTime;
                // Active turns false when the time reaches zero or goes below it, so a timer
                // started with 0 ms ends on its first ready frame, and a new Start is accepted
                // after that.
                Active = _remaining > 0;
                return Active;
            }
        }
    }
}
