// Stand-in for the Unity engine (UnityEngine), which no registry serves: the members the plug-in, the game
// stand-in and the host call, with a frame loop of fixed steps and solid boxes in place of colliders.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; }

    // Unity's null rules: a destroyed object equals null and is false.
    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    public static bool operator ==(Object a, Object b) => a && b ? ReferenceEquals(a, b) : !a == !b;
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// The copy here is always active, and every copied component gets Awake, even when the
    /// original is an inactive prefab; in Unity a copy keeps the original's active state.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        var copy = new GameObject(original.name);
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        foreach (Component c in original.components)
        {
            var clone = (Component)c.MemberwiseClone();
            clone.gameObject = copy;
            copy.components.Add(clone);
        }
        foreach (Component c in copy.components) c.Send("Awake");
        return copy;
    }

    /// <summary>
    /// Destruction here is immediate, with OnDestroy run at once, where Unity waits until the end
    /// of the frame; a component passed alone is ignored here, where Unity removes it.
    /// </summary>
    public static void Destroy(Object obj)
    {
        if (obj is not GameObject go || !go) return;
        go.destroyed = true;
        Loop.Objects.Remove(go);
        foreach (Component c in go.components)
        {
            c.destroyed = true;
            c.Send("OnDestroy");
        }
    }
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();
    public readonly Transform transform;
    public bool activeSelf { get; private set; } = true;

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        Loop.Objects.Add(this);
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T AddComponent<T>() where T : Component, new()
    {
        var c = new T { gameObject = this };
        components.Add(c);
        if (activeSelf) c.Send("Awake");
        return c;
    }

    public void SetActive(bool value) => activeSelf = value;
}

public class Component : Object
{
    private static readonly Dictionary<(System.Type, string), MethodInfo> Messages = new();
    public GameObject gameObject;
    public Transform transform => gameObject.transform;
    public override string name => gameObject.name;
    public T GetComponent<T>() => gameObject.GetComponent<T>();

    // Unity's messages are found by name, private ones too.
    internal void Send(string message)
    {
        if (!Messages.TryGetValue((GetType(), message), out MethodInfo method))
            Messages[(GetType(), message)] = method = GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, System.Type.EmptyTypes);
        method?.Invoke(this, null);
    }
}

public class MonoBehaviour : Component
{
}

public class Transform : Component
{
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public Vector3 forward => rotation * Vector3.forward;
}

// The host's frame loop: one frame is one fixed step.
public static class Loop
{
    public static readonly List<GameObject> Objects = new();

    public static void Step()
    {
        Time.time += Time.fixedDeltaTime;
        GameObject[] live = Objects.Where(go => go.activeSelf).ToArray();
        foreach (string message in new[] { "FixedUpdate", "Update" })
        {
            foreach (Component c in live.SelectMany(go => go.components.ToArray()))
            {
                if (c) c.Send(message);
            }
        }
        Input.EndFrame();
    }
}

public static class Time
{
    public static float time { get; internal set; }
    public static float fixedDeltaTime = 0.02f;
}

public enum KeyCode
{
    None, Backspace, Tab, Return, Escape, Space, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7,
    Alpha8, Alpha9, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1, F2, F3, F4,
    F5, F6, F7, F8, F9, F10, F11, F12, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
}

public static class Input
{
    private static readonly HashSet<KeyCode> Pressed = new();

    // The host presses a key for the next frame.
    public static void Press(KeyCode key) => Pressed.Add(key);
    public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
    /// <summary>
    /// Here GetKey is true only on the frame of the press, like GetKeyDown; in Unity it stays true
    /// for as long as the key is held.
    /// </summary>
    public static bool GetKey(KeyCode key) => Pressed.Contains(key);
    internal static void EndFrame() => Pressed.Clear();
}

public static class Mathf
{
    public static int Min(int a, int b) => System.Math.Min(a, b);
    public static int Max(int a, int b) => System.Math.Max(a, b);
    public static float Max(float a, float b) => System.MathF.Max(a, b);
}

public static class Random
{
    private static readonly System.Random Source = new();
    public static float value => (float)Source.NextDouble();
    public static float Range(float min, float max) => min + value * (max - min);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public float this[int i] => i == 0 ? x : i == 1 ? y : z;
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => System.MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    internal static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    // Unity's order: z, then x, then y.
    public static Quaternion Euler(float x, float y, float z) => Axis(new Vector3(0f, 1f, 0f), y) * Axis(new Vector3(1f, 0f, 0f), x) * Axis(Vector3.forward, z);

    public static Quaternion LookRotation(Vector3 forward)
    {
        Vector3 f = forward.normalized;
        return Euler(-System.MathF.Asin(f.y) * 180f / System.MathF.PI, System.MathF.Atan2(f.x, f.z) * 180f / System.MathF.PI, 0f);
    }

    private static Quaternion Axis(Vector3 axis, float degrees)
    {
        float half = degrees * System.MathF.PI / 360f;
        Vector3 v = axis * System.MathF.Sin(half);
        return new Quaternion(v.x, v.y, v.z, System.MathF.Cos(half));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}

public struct RaycastHit
{
    public Vector3 point;
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public static class LayerMask
{
    private static readonly List<string> Names = new() { "Default" };

    /// <summary>
    /// An unknown layer name gets a new bit here; Unity gives it none.
    /// </summary>
    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string layer in layerNames)
        {
            if (!Names.Contains(layer)) Names.Add(layer);
            mask |= 1 << Names.IndexOf(layer);
        }
        return mask;
    }
}

public static class Physics
{
    private static readonly List<(Vector3 min, Vector3 max, int mask)> Boxes = new();

    // The host's solid ground: an axis-aligned box on a named layer.
    public static void AddBox(Vector3 min, Vector3 max, string layer) => Boxes.Add((min, max, LayerMask.GetMask(layer)));

    /// <summary>
    /// queryTriggerInteraction is ignored here, unlike in Unity.
    /// </summary>
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        Vector3 d = end - start;
        float first = 2f;
        foreach ((Vector3 min, Vector3 max, int mask) in Boxes)
        {
            if ((mask & layerMask) == 0) continue;
            float enter = 0f, exit = 1f;
            for (int i = 0; i < 3; ++i)
            {
                if (d[i] == 0f)
                {
                    if (start[i] < min[i] || start[i] > max[i]) exit = -1f;
                    continue;
                }
                float a = (min[i] - start[i]) / d[i], b = (max[i] - start[i]) / d[i];
                enter = System.MathF.Max(enter, System.MathF.Min(a, b));
                exit = System.MathF.Min(exit, System.MathF.Max(a, b));
            }
            if (enter <= exit && enter < first) first = enter;
        }
        hitInfo = new RaycastHit { point = start + d * first };
        return first <= 1f;
    }
}
