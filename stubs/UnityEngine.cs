// Stand-in for the parts of Unity's UnityEngine that the mod, the game stand-in and the host call.
// It is no engine: MonoBehaviour.PlayFrame plays one frame as Unity's player loop does,
// CharacterController moves against flat ground at y = 0, and GUI keeps the labels it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public float magnitude => (float)Math.Sqrt(x * x + y * y);

    public static Vector2 ClampMagnitude(Vector2 vector, float maxLength)
    {
        float length = vector.magnitude;
        return length > maxLength ? new Vector2(vector.x / length * maxLength, vector.y / length * maxLength) : vector;
    }
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => default;

    public float magnitude => (float)Math.Sqrt(Dot(this, this));

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    internal static Vector3 Cross(Vector3 a, Vector3 b) =>
        new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
}

public struct Quaternion
{
    private float x;
    private float y;
    private float z;
    private float w;

    /// <summary>
    /// Degrees, applied as Unity does: about z, then x, then y. Positive y turns forward (0, 0, 1)
    /// towards right (1, 0, 0).
    /// </summary>
    public static Quaternion Euler(float x, float y, float z) =>
        About(new Vector3(0f, 1f, 0f), y) * About(new Vector3(1f, 0f, 0f), x) * About(new Vector3(0f, 0f, 1f), z);

    private static Quaternion About(Vector3 axis, float degrees)
    {
        double half = degrees * Math.PI / 360.0;
        float sin = (float)Math.Sin(half);
        return new Quaternion { x = axis.x * sin, y = axis.y * sin, z = axis.z * sin, w = (float)Math.Cos(half) };
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion
    {
        x = a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        y = a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        z = a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        w = a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z
    };

    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
        var axis = new Vector3(rotation.x, rotation.y, rotation.z);
        Vector3 twice = Vector3.Cross(axis, point) * 2f;
        return point + twice * rotation.w + Vector3.Cross(axis, twice);
    }
}

public static class Mathf
{
    public const float Rad2Deg = (float)(180.0 / Math.PI);

    public static float Abs(float f) => Math.Abs(f);

    public static float Min(float a, float b) => Math.Min(a, b);

    public static float Max(float a, float b) => Math.Max(a, b);

    public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));

    public static float Clamp01(float value) => Clamp(value, 0f, 1f);

    public static float Sign(float f) => f >= 0f ? 1f : -1f;

    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);

    /// <summary>
    /// The shortest turn from current to target, in -180..180: DeltaAngle(350, 10) is 20.
    /// </summary>
    public static float DeltaAngle(float current, float target)
    {
        float delta = Repeat(target - current, 360f);
        return delta > 180f ? delta - 360f : delta;
    }

    internal static float Repeat(float t, float length) => t - (float)Math.Floor(t / length) * length;
}

public static class Time
{
    public static float deltaTime { get; private set; }
    public static float unscaledTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float seconds)
    {
        frameCount++;
        deltaTime = seconds;
        unscaledTime += seconds;
    }
}

public struct Rect
{
    public float x;
    public float y;
    public float width;
    public float height;

    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }
}

/// <summary>
/// A 1920 × 1080 screen.
/// </summary>
public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class GUI
{
    /// <summary>
    /// Stands in for the renderer: the labels drawn in the current frame's OnGUI, in order.
    /// </summary>
    public static readonly List<(Rect Position, string Text)> Labels = new List<(Rect, string)>();

    public static void Label(Rect position, string text) => Labels.Add((position, text));
}

public class WaitForSeconds
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds)
    {
        this.seconds = seconds;
    }
}

public class GameObject
{
    public Transform transform { get; } = new Transform();

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// A behaviour joins the frame loop and gets its Awake at once, as in Unity.
    /// </summary>
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        if (component is MonoBehaviour behaviour)
        {
            MonoBehaviour.Live.Add(behaviour);
            behaviour.Call("Awake");
        }
        return component;
    }
}

public class Component
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;
}

public class Transform
{
    private Vector3 _eulerAngles;

    public Vector3 position { get; set; }

    /// <summary>
    /// Kept in 0..360 as Unity reports it, so a full right turn from 359 reads 1, not 361.
    /// </summary>
    public Vector3 eulerAngles
    {
        get => _eulerAngles;
        set => _eulerAngles = new Vector3(Mathf.Repeat(value.x, 360f), Mathf.Repeat(value.y, 360f), Mathf.Repeat(value.z, 360f));
    }

    public Vector3 right => Rotation * new Vector3(1f, 0f, 0f);

    public Vector3 forward => Rotation * new Vector3(0f, 0f, 1f);

    private Quaternion Rotation => Quaternion.Euler(_eulerAngles.x, _eulerAngles.y, _eulerAngles.z);
}

public class Camera : Component
{
}

public class CharacterController : Component
{
    public Vector3 velocity { get; private set; }

    public bool isGrounded { get; private set; }

    /// <summary>
    /// Moves by motion and stops on the ground at y = 0; velocity is the distance moved over the
    /// frame time, so pressing into the ground adds no vertical speed.
    /// </summary>
    public void Move(Vector3 motion)
    {
        Vector3 before = transform.position;
        Vector3 after = before + motion;
        isGrounded = after.y <= 0f;
        if (isGrounded)
        {
            after.y = 0f;
        }
        transform.position = after;
        velocity = (after - before) / Time.deltaTime;
    }
}

public class MonoBehaviour : Component
{
    internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

    private readonly List<(IEnumerator Routine, int StartFrame, float ResumeTime)> _coroutines =
        new List<(IEnumerator, int, float)>();

    /// <summary>
    /// Runs the routine up to its first yield at once, as Unity does.
    /// </summary>
    public void StartCoroutine(IEnumerator routine) => Step(routine);

    private void Step(IEnumerator routine)
    {
        if (routine.MoveNext())
        {
            float wait = routine.Current is WaitForSeconds seconds ? seconds.seconds : 0f;
            _coroutines.Add((routine, Time.frameCount, Time.unscaledTime + wait));
        }
    }

    /// <summary>
    /// Plays one frame as Unity's player loop does: Update on every live behaviour, then the
    /// coroutines that are due (a null yield waits one frame, WaitForSeconds its time and at least a
    /// frame), then LateUpdate, then OnGUI, whose labels replace the last frame's.
    /// </summary>
    public static void PlayFrame(float deltaTime)
    {
        Time.Advance(deltaTime);
        ForEachLive(behaviour => behaviour.Call("Update"));
        ForEachLive(behaviour =>
        {
            foreach (var coroutine in behaviour._coroutines.ToArray())
            {
                if (coroutine.StartFrame < Time.frameCount && coroutine.ResumeTime <= Time.unscaledTime)
                {
                    behaviour._coroutines.Remove(coroutine);
                    behaviour.Step(coroutine.Routine);
                }
            }
        });
        ForEachLive(behaviour => behaviour.Call("LateUpdate"));
        GUI.Labels.Clear();
        ForEachLive(behaviour => behaviour.Call("OnGUI"));
    }

    private static void ForEachLive(Action<MonoBehaviour> action) => Array.ForEach(Live.ToArray(), action);

    /// <summary>
    /// Unity finds these messages by name, whatever their access.
    /// </summary>
    internal void Call(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
}
