using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SourceBhop;

/// <summary>
/// The start: binds every setting from the BepInEx config file into the fields that the patches
/// read, then applies the patches. Two have no attribute and are applied by hand: the jump cost
/// wraps Jump_performed, and the takeoff transpiler edits the PlayerJump coroutine's MoveNext.
/// </summary>
[BepInPlugin(Guid, "Source Bhop", "1.0.0")]
internal sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "SourceBhop";

    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> GroundAcceleration = null!;
    internal static ConfigEntry<float> GroundFriction = null!;
    internal static ConfigEntry<float> StopSpeed = null!;
    internal static ConfigEntry<float> AirAcceleration = null!;
    internal static ConfigEntry<float> AirWishSpeedFraction = null!;
    internal static ConfigEntry<float> AirTurnAssistRate = null!;
    internal static ConfigEntry<bool> AutoHop = null!;
    internal static ConfigEntry<float> JumpStaminaMultiplier = null!;
    internal static ConfigEntry<float> JumpTakeoffDelaySeconds = null!;
    internal static ConfigEntry<bool> DebugAirStrafe = null!;
    internal static ConfigEntry<bool> DebugFallDamage = null!;
    internal static ConfigEntry<bool> DebugStatus = null!;
    internal static ConfigEntry<bool> ShowSpeedometer = null!;
    internal static ConfigEntry<SpeedometerCorner> SpeedometerCorner = null!;

    /// <summary>
    /// Only the host moves its player this way; in a game joined as a client every hook stays
    /// vanilla. Playing alone counts as hosting.
    /// </summary>
    internal static bool NetworkRequirementReady =>
        GameNetworkManager.Instance != null && GameNetworkManager.Instance.isHostingGame;

    private float _nextStatusTime;

    private void Awake()
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Replace vanilla walking with Source-style movement.");
        GroundAcceleration = Config.Bind("Movement", "GroundAcceleration", 10f, "Ground acceleration, in speed caps per second.");
        GroundFriction = Config.Bind("Movement", "GroundFriction", 5f, "Ground friction, the share of speed lost per second.");
        StopSpeed = Config.Bind("Movement", "StopSpeed", 2f, "Below this speed (m/s) friction works as if at it, so slow movement halts quickly.");
        AirAcceleration = Config.Bind("Movement", "AirAcceleration", 10f, "Air acceleration, in speed caps per second.");
        AirWishSpeedFraction = Config.Bind("Movement", "AirWishSpeedFraction", 0.1f, "Share of the ground speed cap that air strafing accelerates up to along the wish direction (0..1).");
        AirTurnAssistRate = Config.Bind("Movement", "AirTurnAssistRate", 0f, "Degrees per second that air velocity follows a strafing turn; 0 is off.");
        AutoHop = Config.Bind("Jump", "AutoHop", true, "Holding Jump jumps again on landing.");
        JumpStaminaMultiplier = Config.Bind("Jump", "JumpStaminaMultiplier", 1f, "Share (0..1) of the vanilla 0.08 stamina that a jump costs.");
        JumpTakeoffDelaySeconds = Config.Bind("Jump", "JumpTakeoffDelaySeconds", 0.15f, "Seconds from pressing Jump to leaving the ground; never more than the vanilla 0.15.");
        DebugAirStrafe = Config.Bind("Debug", "DebugAirStrafe", false, "Log a trace of air strafing frames.");
        DebugFallDamage = Config.Bind("Debug", "DebugFallDamage", false, "Log hard landings and fall damage.");
        DebugStatus = Config.Bind("Debug", "DebugStatus", false, "Log a status line once a second: eligibility, hook counts and speed.");
        ShowSpeedometer = Config.Bind("Speedometer", "ShowSpeedometer", true, "Show the horizontal speed on screen.");
        SpeedometerCorner = Config.Bind("Speedometer", "SpeedometerCorner", SourceBhop.SpeedometerCorner.TopRight, "Screen corner of the speedometer: TopLeft, TopRight, BottomLeft or BottomRight.");

        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "Jump_performed"),
            prefix: new HarmonyMethod(typeof(JumpCostPatch), "Prefix"),
            postfix: new HarmonyMethod(typeof(JumpCostPatch), "Postfix"));
        harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerControllerB), "PlayerJump")),
            transpiler: new HarmonyMethod(typeof(JumpTakeoffPatch), "Transpiler"));
    }

    /// <summary>
    /// Unscaled time keeps the status coming once a second while the game is paused or slowed.
    /// </summary>
    private void Update()
    {
        if (DebugStatus.Value && Time.unscaledTime >= _nextStatusTime)
        {
            _nextStatusTime = Time.unscaledTime + 1f;
            Log.LogInfo(Movement.DebugStatus());
        }
    }

    /// <summary>
    /// Draws the speed 10 px from the edges of the chosen corner. The corner's value picks the sides:
    /// bit 1 is right and bit 2 is bottom, so BottomLeft (2) on a 1920 × 1080 screen is at (10, 1046).
    /// </summary>
    private void OnGUI()
    {
        const float Width = 120f;
        const float Height = 24f;
        const float Margin = 10f;
        if (!ShowSpeedometer.Value || !Movement.TryGetCurrentSpeed(out float speed))
        {
            return;
        }
        int corner = (int)SpeedometerCorner.Value;
        float x = (corner & 1) != 0 ? Screen.width - Width - Margin : Margin;
        float y = (corner & 2) != 0 ? Screen.height - Height - Margin : Margin;
        GUI.Label(new Rect(x, y, Width, Height), speed.ToString("0.0", CultureInfo.InvariantCulture) + " m/s");
    }
}
