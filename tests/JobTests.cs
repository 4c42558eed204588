/*
 * Tests that drive the whole mod through the example host and check what it shows: speed, stamina,
 * the config file, the drawn labels and the log. The static constructor writes a config file and
 * loads the plug-in once. The instance constructor then puts every setting and the player back to
 * defaults before each test. Each test plays input lines through Host.Play and reads the results
 * back from the player, its controller, GUI.Labels or captured console output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SourceBhop.Example;
using UnityEngine;
using Xunit;

namespace SourceBhop.Tests;

/// <summary>
/// One class, so the tests that share the one loaded plug-in and its static state never run at the
/// same time. Each starts from the defaults, standing still on the ground.
/// </summary>
public class JobTests
{
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
    private static readonly string LoadLog;

    static JobTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // Written before Host.Start so that Bind finds 0.05 in the file; Bind then rewrites the
        // file with every entry, which the load test reads back.
        File.WriteAllText(ConfigPath, "[Jump]\nJumpTakeoffDelaySeconds = 0.05\n");
        // Keeps the loading output so the load test can check that no hook lookup failed.
        LoadLog = Logged(Host.Start);
    }

    public JobTests()
    {
        Plugin.Enabled.Value = true;
        Plugin.AutoHop.Value = true;
        Plugin.JumpStaminaMultiplier.Value = 1f;
        // Overrides the 0.05 that the file supplied at load, so the other tests start from the
        // vanilla delay.
        Plugin.JumpTakeoffDelaySeconds.Value = 0.15f;
        Plugin.AirTurnAssistRate.Value = 0f;
        Plugin.DebugAirStrafe.Value = false;
        Plugin.DebugFallDamage.Value = false;
        Plugin.DebugStatus.Value = false;
        Plugin.ShowSpeedometer.Value = true;
        Plugin.SpeedometerCorner.Value = SpeedometerCorner.TopRight;
        GameNetworkManager.Instance.isHostingGame = true;
        Host.Player.quickMenuManager.isMenuOpen = false;
        Host.Player.carryWeight = 1f;
        Host.Player.health = 100;
        // Two seconds standing with Jump released, so the next press goes down again and raises
        // performed. SetPressed fires only on the change from up to down.
        Host.Play("100 0 0 0 0");
        // Set after the frames, so refilling stamina is the last step and those frames cannot
        // change it.
        Host.SprintMeter.SetValue(Host.Player, 1f);
    }

    /// <summary>
    /// sprintMeter is private, so it is read through the reflected field.
    /// </summary>
    private static float Stamina => (float)Host.SprintMeter.GetValue(Host.Player)!;

    private static string Logged(Action play)
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            play();
        }
        finally
        {
            // Restored in finally so a throwing play cannot leave the console captured for later
            // tests.
            Console.SetOut(console);
        }
        return log.ToString();
    }

    [Fact]
    public void Load_reads_and_writes_the_config_file_and_finds_every_hook()
    {
        string file = File.ReadAllText(ConfigPath);
        Assert.DoesNotContain("Could not find", LoadLog);
        Assert.Contains("JumpTakeoffDelaySeconds = 0.05", file);
        Assert.Contains("GroundFriction = 5", file);
    }

    [Fact]
    public void Ground_acceleration_builds_to_the_carry_weight_cap_and_friction_stops()
    {
        Host.Player.carryWeight = 1.25f;
        Host.Play("1 0 1 0 0");
        // A carry weight of 1.25 gives a cap of 5 / 1.25 = 4 m/s, and one frame at 10 caps per
        // second gives 10 × 4 × 0.02 = 0.8.
        Assert.Equal(0.8f, Host.Speed(), 3);
        Host.Play("100 0 1 0 0");
        Assert.Equal(4f, Host.Speed(), 3);
        Host.Play("100 0 0 0 0");
        Assert.Equal(0f, Host.Speed(), 3);
    }

    [Fact]
    public void Strafing_in_the_air_while_turning_ends_above_the_ground_cap()
    {
        Host.Play("100 0 1 0 0");
        Host.Play("100 1 0 3 1");
        Assert.True(Host.Speed() > 6f, $"speed {Host.Speed()}");
        Assert.True(AirTurn(90f) > AirTurn(0f) + 5f, $"turned {AirTurn(90f)} vs {AirTurn(0f)}");
    }

    /// <summary>
    /// Degrees that the velocity turns in five air frames of strafing right while the body turns
    /// 20° a frame, faster than the strafe alone can follow.
    /// </summary>
    private static float AirTurn(float turnAssistRate)
    {
        Plugin.AirTurnAssistRate.Value = turnAssistRate;
        Host.Play("100 0 1 0 0");
        // Twelve frames (0.24 s) pass the 0.15 s takeoff, so the five turning frames that follow
        // are in the air.
        Host.Play("12 0 1 0 1");
        float yaw = Host.Player.transform.eulerAngles.y;
        Host.Play("5 1 0 20 1");
        Vector3 velocity = Host.Player.thisController.velocity;
        Host.Play("100 0 0 0 0");
        // Atan2(x, z) puts forward at 0° and right at 90°, the same as the yaw, so this is the
        // velocity's heading relative to the yaw before turning.
        return Mathf.DeltaAngle(yaw, Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg);
    }

    [Fact]
    public void Holding_jump_jumps_again_on_landing_only_with_auto_hop()
    {
        // Three seconds of held Jump; below 0.85 means at least two jumps at 0.08 each.
        Host.Play("150 0 0 0 1");
        Assert.True(Stamina < 0.85f, $"stamina {Stamina}");
        Host.Play("100 0 0 0 0");
        Host.SprintMeter.SetValue(Host.Player, 1f);
        Plugin.AutoHop.Value = false;
        Host.Play("150 0 0 0 1");
        // Without auto hop, only the one press jumps: 1 − 0.08 = 0.92.
        Assert.Equal(0.92f, Stamina, 4);
    }

    [Fact]
    public void A_jump_costs_its_share_of_stamina_once()
    {
        Plugin.JumpStaminaMultiplier.Value = 0.5f;
        Host.Play("5 0 0 0 1");
        Host.Play("100 0 0 0 0");
        // Half of 0.08 is 0.04, taken once: 1 − 0.04 = 0.96.
        Assert.Equal(0.96f, Stamina, 4);
    }

    [Fact]
    public void Takeoff_delay_shortens_the_jump_start_but_never_lengthens_it()
    {
        int FramesOnGround(float delay)
        {
            Plugin.JumpTakeoffDelaySeconds.Value = delay;
            int frames = 0;
            // Counts frames until the player leaves the ground at y = 0.
            for (; Host.Player.transform.position.y <= 0f; frames++)
            {
                Host.Play("1 0 0 0 1");
            }
            Host.Play("100 0 0 0 0");
            return frames;
        }
        int vanilla = FramesOnGround(0.15f);
        Assert.True(FramesOnGround(0f) < vanilla);
        // A 1 s setting is held to the vanilla 0.15 s, so it takes as many frames as vanilla.
        Assert.Equal(vanilla, FramesOnGround(1f));
    }

    [Theory]
    [InlineData("Enabled off")]
    [InlineData("menu open")]
    [InlineData("joined as a client")]
    public void Walking_stays_vanilla_when(string state)
    {
        Plugin.Enabled.Value = state != "Enabled off";
        Host.Player.quickMenuManager.isMenuOpen = state == "menu open";
        GameNetworkManager.Instance.isHostingGame = state != "joined as a client";
        Host.Play("1 0 1 0 0");
        // Vanilla walking reaches 5 / 1 × 1 = 5 m/s in its first frame.
        Assert.Equal(5f, Host.Speed(), 3);
    }

    [Fact]
    public void Debug_logs_trace_air_strafing_and_fall_damage()
    {
        Plugin.DebugAirStrafe.Value = true;
        Plugin.DebugFallDamage.Value = true;
        string log = Logged(() =>
        {
            Host.Play("40 1 0 3 1");
            Host.Play("drop 30");
            Host.Play("100 0 0 0 0");
        });
        Assert.Contains("actualAfter=", log);
        // A 30 m fall lands at about √(2 × 20 × 30) ≈ 34.6 m/s. That is past 30 but under 45, so
        // 40 damage.
        Assert.Contains("Fall damage result: healthBefore=100 healthAfter=60 dead=False", log);
    }

    [Fact]
    public void Speedometer_shows_the_speed_in_the_chosen_corner_and_hides_in_the_menu()
    {
        Host.Play("100 0 1 0 0");
        var (position, text) = Assert.Single(GUI.Labels);
        // TopRight gives x = 1920 − 120 − 10 = 1790, with y at the 10 px margin.
        Assert.Equal(("5.0 m/s", 1790f, 10f), (text, position.x, position.y));
        Plugin.SpeedometerCorner.Value = SpeedometerCorner.BottomLeft;
        Host.Play("1 0 1 0 0");
        (position, text) = Assert.Single(GUI.Labels);
        Assert.Equal(("5.0 m/s", 10f, 1046f), (text, position.x, position.y));
        Host.Play("menu on");
        Host.Play("1 0 1 0 0");
        Assert.Empty(GUI.Labels);
    }

    [Fact]
    public void Debug_status_logs_each_second_while_on_and_never_while_off()
    {
        Plugin.DebugStatus.Value = true;
        // The 100 frames take two seconds, so the once-a-second status prints twice.
        string[] lines = Logged(() => Host.Play("100 0 1 0 0")).Split('\n').Where(line => line.Contains("walkHook=")).ToArray();
        int WalkHook(int line) => int.Parse(Regex.Match(lines[line], @"walkHook=(\d+)").Groups[1].Value);
        Assert.Equal(2, lines.Length);
        Assert.Contains("eligible=True", lines[1]);
        Assert.True(WalkHook(1) > WalkHook(0));
        Plugin.DebugStatus.Value = false;
        Assert.DoesNotContain("walkHook=", Logged(() => Host.Play("100 0 1 0 0")));
    }
}
