using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SourceBhop.Example;

/// <summary>
/// The host's part, as the game and BepInEx play it: builds the stand-in world, loads the plug-in,
/// then plays frames of 0.02 s from lines read on standard input and prints one line for each,
/// ending with the speedometer label that the last frame drew.
/// </summary>
internal static class Host
{
    private const float FrameSeconds = 0.02f;

    internal static readonly FieldInfo SprintMeter = AccessTools.Field(typeof(PlayerControllerB), "sprintMeter");
    internal static readonly InputAction Jump = new("Jump");
    internal static PlayerControllerB Player = null!;

    private static void Main()
    {
        Start();
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            try
            {
                string? status = Play(line);
                if (status != null)
                {
                    Console.WriteLine(status);
                }
            }
            catch (FormatException error)
            {
                Console.WriteLine($"error: {error.Message} in '{line}', skipped");
            }
        }
    }

    /// <summary>
    /// The plug-in loads last, as BepInEx starts it once the game's player exists.
    /// </summary>
    internal static void Start()
    {
        InputSystem.actions = new InputActionAsset(Jump);
        Player = new GameObject().AddComponent<PlayerControllerB>();
        Player.thisController = Player.gameObject.AddComponent<CharacterController>();
        Player.quickMenuManager = new QuickMenuManager();
        GameNetworkManager.Instance = new GameNetworkManager { localPlayerController = Player, isHostingGame = true };
        Chainloader.LoadPlugins(Assembly.Load("SourceBhop"));
    }

    /// <summary>
    /// Plays one input line: "frames moveX moveY turnDegreesPerFrame jump", "menu on|off" or
    /// "drop metres"; "#" starts a comment. Returns the status line, null for a blank line, and
    /// throws FormatException for a line it cannot read.
    /// </summary>
    internal static string? Play(string line)
    {
        string[] words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return null;
        }
        if (words is ["menu", "on" or "off"])
        {
            Player.quickMenuManager.isMenuOpen = words[1] == "on";
        }
        else if (words is ["drop", _])
        {
            Player.transform.position += new Vector3(0f, Number(words[1]), 0f);
        }
        else if (words.Length == 5)
        {
            int frames = int.Parse(words[0], CultureInfo.InvariantCulture);
            var move = new Vector2(Number(words[1]), Number(words[2]));
            float turn = Number(words[3]);
            bool jump = words[4] switch
            {
                "1" => true,
                "0" => false,
                _ => throw new FormatException("jump is 0 or 1")
            };
            Player.moveInputVector = move;
            Jump.SetPressed(jump);
            for (int i = 0; i < frames; i++)
            {
                Player.transform.eulerAngles += new Vector3(0f, turn, 0f);
                MonoBehaviour.PlayFrame(FrameSeconds);
            }
        }
        else
        {
            throw new FormatException("unknown command");
        }
        string hud = GUI.Labels.Count == 0 ? "hidden" : string.Format(CultureInfo.InvariantCulture, "\"{0}\"@({1},{2})",
            GUI.Labels[0].Text, GUI.Labels[0].Position.x, GUI.Labels[0].Position.y);
        return string.Format(CultureInfo.InvariantCulture, "frame={0} speed={1:0.00} height={2:0.00} stamina={3:0.00} health={4} hud={5}",
            Time.frameCount, Speed(), Player.transform.position.y, SprintMeter.GetValue(Player), Player.health, hud);
    }

    internal static float Speed()
    {
        Vector3 velocity = Player.thisController.velocity;
        return new Vector2(velocity.x, velocity.z).magnitude;
    }

    private static float Number(string word) => float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);
}
