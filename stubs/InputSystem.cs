// Stand-in for Unity's Input System package: the action asset that the game and the mod look the
// Jump action up in, and a key press that drives an action as the keyboard would.
using System;

namespace UnityEngine.InputSystem;

public static class InputSystem
{
    public static InputActionAsset actions { get; set; }
}

public class InputActionAsset
{
    private readonly InputAction[] _actions;

    public InputActionAsset(params InputAction[] actions)
    {
        _actions = actions;
    }

    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        InputAction action = Array.Find(_actions, candidate => string.Equals(candidate.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
        if (action == null && throwIfNotFound)
        {
            throw new ArgumentException($"No action named '{actionNameOrId}'", nameof(actionNameOrId));
        }
        return action;
    }
}

public class InputAction
{
    private bool _pressed;

    public InputAction(string name)
    {
        this.name = name;
    }

    public string name { get; }

    public event Action<CallbackContext> performed;

    public bool IsPressed() => _pressed;

    /// <summary>
    /// Stands in for the keyboard: going down raises performed once, as a button does; staying
    /// down raises nothing more.
    /// </summary>
    public void SetPressed(bool pressed)
    {
        bool wentDown = pressed && !_pressed;
        _pressed = pressed;
        if (wentDown)
        {
            performed?.Invoke(default);
        }
    }

    public struct CallbackContext
    {
    }
}
