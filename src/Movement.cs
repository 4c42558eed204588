/*
 * Replaces the local player's horizontal walking velocity with Source-style momentum. A transpiler
 * on PlayerControllerB.Update routes the game's sprint-scaled walking vector through
 * AdjustBaseVelocity, which keeps its own horizontal velocity in static fields across frames and
 * applies friction, capped acceleration, strafe speed preservation and an optional air turn
 * assist. A LateUpdate postfix then fires auto-hop on landing and finishes the air-strafe debug
 * line that Update started in the same frame. The other classes shorten the jump takeoff delay,
 * reset the stamina cost of a new jump and log fall damage, all only for the local player.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SourceBhop;

internal static class Movement
{
    /// <summary>
    /// Reflection handles to non-public PlayerControllerB members; AccessTools yields null for a
    /// name it cannot find, and the Movement hooks skip their work when a handle they need is null.
    /// </summary>
    private static readonly FieldInfo SprintMultiplier =
        AccessTools.Field(typeof(PlayerControllerB), "sprintMultiplier");
    private static readonly FieldInfo IsJumping =
        AccessTools.Field(typeof(PlayerControllerB), "isJumping");
    private static readonly FieldInfo IsFallingFromJump =
        AccessTools.Field(typeof(PlayerControllerB), "isFallingFromJump");
    private static readonly FieldInfo IsFallingNoJump =
        AccessTools.Field(typeof(PlayerControllerB), "isFallingNoJump");
    /// <summary>
    /// The game's jump input callback, invoked directly for auto-hop.
    /// </summary>
    private static readonly MethodInfo JumpPerformed =
        AccessTools.Method(typeof(PlayerControllerB), "Jump_performed");

    /// <summary>
    /// Reports horizontal (XZ) speed only, so falling does not count: velocity (3, -5, 4) gives 5.
    /// Returns false with speed 0 when there is no local player, or it is dead, in free camera or
    /// has the quick menu open.
    /// </summary>
    internal static bool TryGetCurrentSpeed(out float speed)
    {
        speed = 0f;
        var gameManager = GameNetworkManager.Instance;
        if (gameManager == null || gameManager.localPlayerController == null)
        {
            return false;
        }

        var player = gameManager.localPlayerController;
        if (!player.isPlayerControlled || player.isPlayerDead || player.isFreeCamera ||
            player.thisController == null || player.quickMenuManager == null ||
            player.quickMenuManager.isMenuOpen)
        {
            return false;
        }

        Vector3 velocity = player.thisController.velocity;
        speed = new Vector2(velocity.x, velocity.z).magnitude;
        return true;
    }

    /// <summary>
    /// The carried horizontal velocity and the controller it belongs to; Y is kept at zero, and
    /// _hasVelocity false forces a reseed from the real controller on the next eligible frame.
    /// </summary>
    private static PlayerControllerB? _player;
    private static Vector3 _velocity;
    private static bool _hasVelocity;
    private static InputAction? _jumpAction;
    /// <summary>
    /// Counters read only by DebugStatus, incremented only for the local player.
    /// </summary>
    private static int _walkingHookCalls;
    private static int _lateHookCalls;
    /// <summary>
    /// Throttle time and pending text for the air trace; _pendingAirTraceFrame ties the text to the
    /// frame that built it, and -1 means nothing is pending.
    /// </summary>
    private static float _nextAirTraceTime;
    private static string? _pendingAirTrace;
    private static int _pendingAirTraceFrame = -1;
    /// <summary>
    /// Previous body yaw for per-frame turn; _hasBodyYaw false makes the first frame's turn zero.
    /// </summary>
    private static float _lastBodyYaw;
    private static bool _hasBodyYaw;

    /// <summary>
    /// True only for the local player in ordinary free movement, with the mod enabled and its
    /// network requirement met; any blocking state (ladder, jetpack, water, sliding, chat,
    /// teleport, hindrance, menu) makes AdjustBaseVelocity hand back the vanilla vector and reset.
    /// </summary>
    internal static bool Eligible(PlayerControllerB player)
    {
        var gameManager = GameNetworkManager.Instance;
        return Plugin.Enabled.Value && Plugin.NetworkRequirementReady && gameManager != null &&
               gameManager.localPlayerController == player && player.isPlayerControlled &&
               !player.isPlayerDead && !player.disableMoveInput &&
               !player.inSpecialInteractAnimation && !player.isClimbingLadder &&
               !player.isFreeCamera && !player.jetpackControls && !player.isUnderwater &&
               !player.isPlayerSliding && !player.teleportedLastFrame && !player.isTypingChat &&
               player.isMovementHindered == 0 && player.quickMenuManager != null &&
               !player.quickMenuManager.isMenuOpen && player.thisController != null;
    }

    /// <summary>
    /// Builds a one-line status string; its speed field is the full 3D magnitude, unlike
    /// TryGetCurrentSpeed, and it performs the same lazy Jump action lookup as IsJumpHeld.
    /// </summary>
    internal static string DebugStatus()
    {
        var gameManager = GameNetworkManager.Instance;
        if (gameManager == null)
        {
            return "waiting for game manager";
        }

        var player = gameManager.localPlayerController;
        if (player == null)
        {
            return "waiting for local player";
        }

        if (_jumpAction == null && InputSystem.actions != null)
        {
            _jumpAction = InputSystem.actions.FindAction("Jump", throwIfNotFound: false);
        }
        return $"eligible={Eligible(player)} controlled={player.isPlayerControlled} dead={player.isPlayerDead} " +
               $"grounded={player.thisController != null && player.thisController.isGrounded} " +
               $"jumpAction={_jumpAction != null} walkHook={_walkingHookCalls} lateHook={_lateHookCalls} " +
               $"speed={(player.thisController == null ? "n/a" : player.thisController.velocity.magnitude.ToString("0.0", CultureInfo.InvariantCulture))}";
    }

    /// <summary>
    /// Runs after LateUpdate. Jumps again on the first grounded frame in which none of the three
    /// jump or fall flags are set, so holding Jump chains hops without a fresh press.
    /// </summary>
    internal static void TryAutoHopAfterLanding(PlayerControllerB player)
    {
        var gameManager = GameNetworkManager.Instance;
        if (gameManager != null && gameManager.localPlayerController == player)
        {
            _lateHookCalls++;
        }
        if (!Eligible(player) || !Plugin.AutoHop.Value || JumpPerformed == null ||
            IsJumping == null || IsFallingFromJump == null || IsFallingNoJump == null)
        {
            return;
        }
        if (!IsJumpHeld() || !player.thisController.isGrounded ||
            (bool)IsJumping.GetValue(player) || (bool)IsFallingFromJump.GetValue(player) ||
            (bool)IsFallingNoJump.GetValue(player))
        {
            return;
        }

        // There is no real input event, so the callback receives a zeroed context.
        JumpPerformed.Invoke(player, [default(InputAction.CallbackContext)]);
    }

    /// <summary>
    /// Receives the vanilla walking vector from the patched Update and returns its replacement:
    /// horizontal parts from the carried _velocity, vertical from vanilla.
    /// </summary>
    internal static Vector3 AdjustBaseVelocity(Vector3 vanilla, PlayerControllerB player)
    {
        var gameManager = GameNetworkManager.Instance;
        bool local = gameManager != null && gameManager.localPlayerController == player;
        if (local)
        {
            _walkingHookCalls++;
        }
        // Traces only airborne local frames with strafe input beyond 0.2, at most once per 0.05 s
        // of unscaled time.
        bool airTrace = local && Plugin.DebugAirStrafe.Value && player.thisController != null &&
            !player.thisController.isGrounded && Mathf.Abs(player.moveInputVector.x) > 0.2f &&
            Time.unscaledTime >= _nextAirTraceTime;
        if (airTrace)
        {
            _nextAirTraceTime = Time.unscaledTime + 0.05f;
        }
        if (!Eligible(player) || SprintMultiplier == null || IsJumping == null)
        {
            if (airTrace)
            {
                Plugin.Log.LogInfo($"AirTrace frame={Time.frameCount} inactive eligible={Eligible(player)} " +
                    $"sprintField={SprintMultiplier != null} jumpingField={IsJumping != null} " +
                    $"input={FormatInput(player.moveInputVector)}");
            }
            // Clearing state here means the next eligible frame reseeds from real motion instead
            // of reviving stale momentum.
            Reset();
            return vanilla;
        }
        // Seeding from the controller's actual horizontal velocity keeps speed continuous when
        // control switches from vanilla to this code.
        if (_player != player || !_hasVelocity)
        {
            _player = player;
            _velocity = player.thisController.velocity;
            _velocity.y = 0f;
            _hasVelocity = true;
            _hasBodyYaw = false;
        }
        // Unity's Euler Y has a discontinuity at 0/360 after full turns, so
        // wrap each frame delta before accumulating signed body turn.
        float bodyYawBefore = player.transform.eulerAngles.y;
        // Example: yaw going from 350 to 10 gives a delta of 20, not -340.
        float bodyYawDelta = _hasBodyYaw ? Mathf.DeltaAngle(_lastBodyYaw, bodyYawBefore) : 0f;
        _lastBodyYaw = bodyYawBefore;
        _hasBodyYaw = true;

        float dt = Time.deltaTime;
        // With zero or negative frame time nothing is integrated; the yaw was still recorded, so
        // the next frame's delta stays correct.
        if (dt <= 0f)
        {
            return vanilla;
        }
        Vector3 actualBefore = airTrace ? player.thisController.velocity : Vector3.zero;
        Vector3 storedBefore = airTrace ? _velocity : Vector3.zero;
        float cameraYaw = airTrace && player.gameplayCamera != null
            ? player.gameplayCamera.transform.eulerAngles.y
            : 0f;
        // Clamping keeps diagonal input from exceeding full strength; the wish direction is built
        // in body space and flattened.
        Vector2 input = Vector2.ClampMagnitude(player.moveInputVector, 1f);
        Vector3 wishDirection = player.transform.right * input.x +
                                player.transform.forward * input.y;
        wishDirection.y = 0f;
        // wishRequest keeps analog strength from 0 to 1, while the direction is normalized only
        // when non-zero, so no input stays a zero vector and Accelerate then adds nothing.
        float wishRequest = Mathf.Min(1f, wishDirection.magnitude);
        if (wishRequest > 0.0001f)
        {
            wishDirection /= wishDirection.magnitude;
        }

        float sprintMultiplier = Mathf.Max(0f, (float)SprintMultiplier.GetValue(player));
        // Ground cap is movementSpeed / carryWeight x sprint x input strength, with carryWeight
        // floored at 0.1 to avoid division by zero. Example: 5 / 1.25 x 1 x 0.5 = 2.
        float maxGroundSpeed = Mathf.Max(0f, player.movementSpeed) /
            Mathf.Max(0.1f, player.carryWeight) * sprintMultiplier * wishRequest;
        bool jumping = (bool)IsJumping.GetValue(player);
        bool grounded = player.thisController.isGrounded;
        bool autoHopHeld = Plugin.AutoHop.Value && IsJumpHeld();
        float horizontalSpeed = new Vector2(_velocity.x, _velocity.z).magnitude;
        // A grounded frame while jumping or holding auto-hop above the ground cap is treated as
        // air, so landing between hops does not bleed speed through friction or the ground cap.
        bool bunnyHopping = grounded && (jumping || autoHopHeld) && horizontalSpeed > maxGroundSpeed;

        // Air acceleration targets only a fraction of the ground cap, clamped to 0..1.
        float wishSpeed = maxGroundSpeed * Mathf.Clamp01(Plugin.AirWishSpeedFraction.Value);
        float projectedBefore = airTrace ? Vector3.Dot(_velocity, wishDirection) : 0f;
        // Heading in degrees measured from +Z toward +X, matching Atan2(x, z).
        float headingBeforeAcceleration = Mathf.Atan2(_velocity.x, _velocity.z) * Mathf.Rad2Deg;
        float turnAssistApplied = 0f;
        if (grounded && !bunnyHopping)
        {
            // Friction is skipped on the takeoff frame so a jump keeps its ground speed.
            if (!jumping && !autoHopHeld)
            {
                ApplyFriction(dt);
            }
            Accelerate(wishDirection, maxGroundSpeed,
                Mathf.Max(0f, Plugin.GroundAcceleration.Value), dt);
        }
        else
        {
            // The projection limit is the small air wish speed, but the step size uses the full
            // ground cap; a velocity nearly perpendicular to the wish direction can therefore keep
            // gaining speed, as in Source air strafing.
            Accelerate(wishDirection, wishSpeed, Mathf.Max(0f, Plugin.AirAcceleration.Value), dt,
                maxGroundSpeed);

            float horizontalAfterAcceleration = new Vector2(_velocity.x, _velocity.z).magnitude;
            // When strafing and the acceleration shrank horizontal speed (the wish direction
            // partly opposing motion), speed is scaled back to its previous size so strafing only
            // turns it. Example: 10 before and 9.5 after gives a factor of 10/9.5.
            if (Mathf.Abs(input.x) > 0.1f && horizontalSpeed > 0.001f &&
                horizontalAfterAcceleration > 0.001f && horizontalAfterAcceleration < horizontalSpeed)
            {
                float preserve = horizontalSpeed / horizontalAfterAcceleration;
                _velocity.x *= preserve;
                _velocity.z *= preserve;
            }

            // Optional air turn assist: rotate the stored velocity in the same
            // direction the strafe input is driving, but never more than the
            // player's actual body turn this frame.
            if (!grounded && Mathf.Abs(input.x) > 0.2f && horizontalSpeed > 0.001f &&
                bodyYawDelta * input.x > 0f)
            {
                // Measures how much of the body turn the acceleration already produced, signed in
                // the turn's direction, and adds only the remainder, capped at AirTurnAssistRate x
                // dt. Example: a 6 degree turn with 2 covered, rate 90 and dt 0.02 gives min(4,
                // 1.8) = 1.8 degrees.
                float headingAfterAcceleration = Mathf.Atan2(_velocity.x, _velocity.z) * Mathf.Rad2Deg;
                float bodyTurnCovered = Mathf.DeltaAngle(headingBeforeAcceleration, headingAfterAcceleration) *
                    Mathf.Sign(bodyYawDelta);
                float uncovered = Mathf.Max(0f, Mathf.Abs(bodyYawDelta) - bodyTurnCovered);
                turnAssistApplied = Mathf.Min(uncovered,
                    Mathf.Max(0f, Plugin.AirTurnAssistRate.Value) * dt);
                // A rotation about Y changes heading without changing speed.
                _velocity = Quaternion.Euler(0f, Mathf.Sign(bodyYawDelta) * turnAssistApplied, 0f) *
                    _velocity;
            }

        }
        if (airTrace)
        {
            // The line is completed by LogAirStrafeAfterLook in LateUpdate of this same frame,
            // after look rotation has been applied.
            _pendingAirTraceFrame = Time.frameCount;
            _pendingAirTrace = string.Format(CultureInfo.InvariantCulture,
                "AirTrace frame={0} input={1} dt={2:0.000} bodyYawBefore={3:0.0} " +
                "cameraYawBefore={4:0.0} wish={5} actualBefore={6} storedBefore={7} " +
                "cap={8:0.00} projected={9:0.00} room={10:0.00} lookTurn={11:0.00} " +
                "assist={12:0.00} storedAfter={13}", Time.frameCount, FormatInput(input),
                dt, bodyYawBefore, cameraYaw, FormatHorizontal(wishDirection), FormatHorizontal(actualBefore),
                FormatHorizontal(storedBefore), wishSpeed, projectedBefore, wishSpeed - projectedBefore,
                bodyYawDelta, turnAssistApplied, FormatHorizontal(_velocity));
        }

        // Preserve vanilla gravity by supplying only horizontal velocity.
        return new Vector3(_velocity.x, vanilla.y, _velocity.z);
    }

    /// <summary>
    /// Appends post-look yaw and the controller's actual velocity to this frame's pending trace and
    /// clears it; a trace from an earlier frame is never printed.
    /// </summary>
    internal static void LogAirStrafeAfterLook(PlayerControllerB player)
    {
        if (_pendingAirTraceFrame != Time.frameCount || _pendingAirTrace == null ||
            GameNetworkManager.Instance == null ||
            GameNetworkManager.Instance.localPlayerController != player)
        {
            return;
        }
        Plugin.Log.LogInfo(_pendingAirTrace + string.Format(CultureInfo.InvariantCulture,
            " bodyYawAfter={0:0.0} cameraYawAfter={1:0.0} actualAfter={2}",
            player.transform.eulerAngles.y,
            player.gameplayCamera == null ? 0f : player.gameplayCamera.transform.eulerAngles.y,
            FormatHorizontal(player.thisController.velocity)));
        _pendingAirTrace = null;
        _pendingAirTraceFrame = -1;
    }

    private static string FormatInput(Vector2 input) =>
        string.Format(CultureInfo.InvariantCulture, "({0:0.00},{1:0.00})", input.x, input.y);

    /// <summary>
    /// Formats as speed@heading, heading in degrees from +Z.
    /// </summary>
    private static string FormatHorizontal(Vector3 velocity) =>
        string.Format(CultureInfo.InvariantCulture, "{0:0.00}@{1:0.0}",
            new Vector2(velocity.x, velocity.z).magnitude,
            Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg);

    /// <summary>
    /// Looks the action up lazily and retries on every call until it exists; reports not held while
    /// it is missing.
    /// </summary>
    private static bool IsJumpHeld()
    {
        if (_jumpAction == null && InputSystem.actions != null)
        {
            _jumpAction = InputSystem.actions.FindAction("Jump", throwIfNotFound: false);
        }
        return _jumpAction != null && _jumpAction.IsPressed();
    }

    /// <summary>
    /// Source-style friction: the drop is max(speed, StopSpeed) x friction x dt, floored at zero,
    /// so slow motion stops quickly. Example: speed 2, StopSpeed 4, friction 5, dt 0.02 gives a
    /// drop of 0.4 and a new speed of 1.6. Scaling X and Z together keeps the direction.
    /// </summary>
    private static void ApplyFriction(float dt)
    {
        float speed = new Vector2(_velocity.x, _velocity.z).magnitude;
        if (speed < 0.0001f)
        {
            return;
        }
        float control = Mathf.Max(speed, Mathf.Max(0f, Plugin.StopSpeed.Value));
        float newSpeed = Mathf.Max(0f, speed - control * Mathf.Max(0f, Plugin.GroundFriction.Value) * dt);
        float scale = newSpeed / speed;
        _velocity.x *= scale;
        _velocity.z *= scale;
    }

    /// <summary>
    /// Ground form: the step size scales with the same cap that limits the projection.
    /// </summary>
    private static void Accelerate(Vector3 direction, float directionalLimit, float acceleration, float dt)
    {
        Accelerate(direction, directionalLimit, acceleration, dt, directionalLimit);
    }

    /// <summary>
    /// Adds velocity along the direction only until its projection reaches directionalLimit; each
    /// step is at most acceleration x uncappedWishSpeed x dt. Example: projection 0, limit 0.5,
    /// acceleration 10, uncapped 5, dt 0.02 gives a step of 1, clamped to 0.5. A zero limit, zero
    /// acceleration or a projection already at the limit adds nothing.
    /// </summary>
    private static void Accelerate(Vector3 direction, float directionalLimit, float acceleration,
        float dt, float uncappedWishSpeed)
    {
        if (directionalLimit <= 0f || acceleration <= 0f)
        {
            return;
        }
        float projectedSpeed = Vector3.Dot(_velocity, direction);
        float addSpeed = directionalLimit - projectedSpeed;
        if (addSpeed <= 0f)
        {
            return;
        }
        float delta = Mathf.Min(addSpeed, acceleration * uncappedWishSpeed * dt);
        _velocity += direction * delta;
    }

    /// <summary>
    /// Clears carried velocity and yaw tracking only; debug counters and any pending trace are
    /// kept.
    /// </summary>
    internal static void Reset()
    {
        _player = null;
        _velocity = Vector3.zero;
        _hasVelocity = false;
        _hasBodyYaw = false;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), "Update")]
internal static class PlayerUpdatePatch
{
    /// <summary>
    /// Finds the first stloc preceded by a ldfld of sprintMultiplier and a Vector3 multiply, then
    /// inserts this and a call, so the multiplied vector passes through AdjustBaseVelocity(vector,
    /// this) before it is stored. Only the first match is patched.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        var instructions = new List<CodeInstruction>(source);
        var hook = AccessTools.Method(typeof(Movement), nameof(Movement.AdjustBaseVelocity));
        int patched = 0;
        for (int i = 3; i < instructions.Count; i++)
        {
            var field = instructions[i - 2].operand as FieldInfo;
            var multiply = instructions[i - 1].operand as MethodInfo;
            if (field == null || field.Name != "sprintMultiplier" || multiply == null ||
                multiply.DeclaringType != typeof(Vector3) || multiply.Name != "op_Multiply" ||
                !IsStoreLocal(instructions[i].opcode))
            {
                continue;
            }
            instructions.Insert(i, new CodeInstruction(OpCodes.Ldarg_0));
            instructions.Insert(i + 1, new CodeInstruction(OpCodes.Call, hook));
            patched++;
            break;
        }
        if (patched != 1)
        {
            Plugin.Log.LogError("Could not find the walking velocity hook; vanilla movement remains active.");
        }
        return instructions;
    }

    /// <summary>
    /// Matches every stloc encoding, since the target local's index decides which form appears.
    /// </summary>
    private static bool IsStoreLocal(OpCode opcode) =>
        opcode == OpCodes.Stloc || opcode == OpCodes.Stloc_S || opcode == OpCodes.Stloc_0 ||
        opcode == OpCodes.Stloc_1 || opcode == OpCodes.Stloc_2 || opcode == OpCodes.Stloc_3;
}

[HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
internal static class PlayerLateUpdatePatch
{
    private static void Postfix(PlayerControllerB __instance)
    {
        // Auto-hop runs before the trace flush, so a hop started here is reflected in the logged
        // velocity.
        Movement.TryAutoHopAfterLanding(__instance);
        Movement.LogAirStrafeAfterLook(__instance);
    }
}

/// <summary>
/// Prefix records isJumping and sprintMeter for the local player. When the call turns isJumping
/// from false to true, the postfix overwrites the meter with the snapshot minus 0.08 x the
/// multiplier clamped to 0..1, replacing whatever the method itself deducted. Example: multiplier
/// 0.5 and meter 0.6 give 0.56.
/// </summary>
internal static class JumpCostPatch
{
    private static readonly FieldInfo SprintMeter =
        AccessTools.Field(typeof(PlayerControllerB), "sprintMeter");
    private static readonly FieldInfo IsJumping =
        AccessTools.Field(typeof(PlayerControllerB), "isJumping");

    /// <summary>
    /// Passed from prefix to postfix through Harmony's __state; the default Active false makes the
    /// postfix do nothing.
    /// </summary>
    private struct JumpState
    {
        internal bool Active;
        internal bool WasJumping;
        internal float StaminaBefore;
    }

    private static void Prefix(PlayerControllerB __instance, out JumpState __state)
    {
        __state = default;
        var gameManager = GameNetworkManager.Instance;
        if (!Plugin.Enabled.Value || !Plugin.NetworkRequirementReady || gameManager == null ||
            gameManager.localPlayerController != __instance)
        {
            return;
        }
        __state = new JumpState
        {
            Active = true,
            WasJumping = (bool)IsJumping.GetValue(__instance),
            StaminaBefore = (float)SprintMeter.GetValue(__instance)
        };
    }

    private static void Postfix(PlayerControllerB __instance, JumpState __state)
    {
        if (!__state.Active || __state.WasJumping || !(bool)IsJumping.GetValue(__instance))
        {
            return;
        }

        float cost = 0.08f * Mathf.Clamp01(Plugin.JumpStaminaMultiplier.Value);
        SprintMeter.SetValue(__instance, Mathf.Clamp01(__state.StaminaBefore - cost));
    }
}

internal static class JumpTakeoffPatch
{
    /// <summary>
    /// The configured delay is clamped to [0, vanilla], so it can only shorten takeoff: with a
    /// vanilla delay of 0.15, a setting of 0.3 still gives 0.15.
    /// </summary>
    private static float ResolveDelay(float vanillaDelay)
    {
        if (!Plugin.Enabled.Value || !Plugin.NetworkRequirementReady)
        {
            return vanillaDelay;
        }
        return Mathf.Clamp(Plugin.JumpTakeoffDelaySeconds.Value, 0f, vanillaDelay);
    }

    /// <summary>
    /// Finds the first 0.15 constant loaded right before a WaitForSeconds constructor and inserts a
    /// call after it, so the constant passes through ResolveDelay before the wait is built.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        var instructions = new List<CodeInstruction>(source);
        var hook = AccessTools.Method(typeof(JumpTakeoffPatch), nameof(ResolveDelay));
        int patched = 0;
        for (int i = 0; i < instructions.Count - 1; i++)
        {
            var constructor = instructions[i + 1].operand as ConstructorInfo;
            if (instructions[i].opcode != OpCodes.Ldc_R4 || !(instructions[i].operand is float value) ||
                value != 0.15f || constructor == null || constructor.DeclaringType != typeof(WaitForSeconds))
            {
                continue;
            }
            instructions.Insert(i + 1, new CodeInstruction(OpCodes.Call, hook));
            patched++;
            break;
        }
        if (patched != 1)
        {
            Plugin.Log.LogError("Could not find the jump takeoff delay; vanilla delay remains active.");
        }
        return instructions;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.PlayerHitGroundEffects))]
internal static class FallLandingDebugPatch
{
    private static readonly FieldInfo FallValue =
        AccessTools.Field(typeof(PlayerControllerB), "fallValue");
    private static readonly FieldInfo FallValueUncapped =
        AccessTools.Field(typeof(PlayerControllerB), "fallValueUncapped");
    private static readonly FieldInfo TakingFallDamage =
        AccessTools.Field(typeof(PlayerControllerB), "takingFallDamage");
    private static readonly FieldInfo IsSpeedCheating =
        AccessTools.Field(typeof(PlayerControllerB), "isSpeedCheating");

    /// <summary>
    /// Runs before the game handles the landing, so the logged fall values have not yet been
    /// consumed; only hard falls (uncapped at or below -30) or landings already marked as damaging
    /// are logged.
    /// </summary>
    private static void Prefix(PlayerControllerB __instance)
    {
        if (!Plugin.DebugFallDamage.Value || !IsLocal(__instance))
        {
            return;
        }
        float uncapped = (float)FallValueUncapped.GetValue(__instance);
        bool taking = (bool)TakingFallDamage.GetValue(__instance);
        if (uncapped <= -30f || taking)
        {
            Plugin.Log.LogInfo($"Landing: fall={((float)FallValue.GetValue(__instance)).ToString("0.0", CultureInfo.InvariantCulture)} " +
                $"uncapped={uncapped.ToString("0.0", CultureInfo.InvariantCulture)} taking={taking} " +
                $"speedCheat={IsSpeedCheating.GetValue(__instance)} health={__instance.health}");
        }
    }

    /// <summary>
    /// Shared local-player test, also used by FallDamageDebugPatch.
    /// </summary>
    internal static bool IsLocal(PlayerControllerB player)
    {
        var gameManager = GameNetworkManager.Instance;
        return gameManager != null && gameManager.localPlayerController == player;
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DamagePlayer))]
internal static class FallDamageDebugPatch
{
    /// <summary>
    /// Health is captured in every case so the postfix can report before and after values.
    /// </summary>
    private static void Prefix(PlayerControllerB __instance, int damageNumber, bool fallDamage, out int __state)
    {
        __state = __instance.health;
        if (Plugin.DebugFallDamage.Value && fallDamage && FallLandingDebugPatch.IsLocal(__instance))
        {
            Plugin.Log.LogInfo($"Fall damage requested: {damageNumber} healthBefore={__state}");
        }
    }

    private static void Postfix(PlayerControllerB __instance, bool fallDamage, int __state)
    {
        if (Plugin.DebugFallDamage.Value && fallDamage && FallLandingDebugPatch.IsLocal(__instance))
        {
            Plugin.Log.LogInfo($"Fall damage result: healthBefore={__state} healthAfter={__instance.health} dead={__instance.isPlayerDead}");
        }
    }
}
