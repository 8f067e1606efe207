// Stand-in for the Unity engine (UnityEngine core): objects, components, the frame loop and
// RectTransform layout in screen pixels. Only the members that WeldeTor, its example and tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

public class Object
{
    private static readonly List<GameObject> live = new();
    internal bool destroyed;

    public virtual string name { get; set; } = "";

    internal static void Track(GameObject gameObject) => live.Add(gameObject);

    public static bool operator ==(Object? a, Object? b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    /// <summary>
    /// Destroys at once, so the object compares equal to null right after the call, whereas Unity
    /// defers Destroy to the end of the frame; a Transform target is ignored here without the error
    /// Unity logs.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target is null || target.destroyed) return;
        if (target is GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in gameObject.components.ToArray()) DestroyComponent(component);
            gameObject.transform.SetParent(null, false);
            gameObject.destroyed = true;
            live.Remove(gameObject);
        }
        else if (target is Component component && component is not Transform)
        {
            DestroyComponent(component);
            component.gameObject.components.Remove(component);
        }
    }

    private static void DestroyComponent(Component component)
    {
        if (component is MonoBehaviour behaviour)
        {
            if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Call("OnDisable");
            behaviour.Call("OnDestroy");
        }
        component.destroyed = true;
    }

    /// <summary>
    /// Copies every field of each component, private and unserialized ones included, while Unity
    /// clones only serialized fields; Awake then runs on every behaviour, inactive ones too, which
    /// Unity does only for active objects, and worldPositionStays has no effect.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
    {
        var copies = new Dictionary<Object, Object>();
        GameObject copy = CopyTree(original, copies);
        foreach (Object made in copies.Values)
            for (Type? type = made.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object? value = field.GetValue(made);
                    if (value is Object reference && copies.TryGetValue(reference, out Object? mapped)) field.SetValue(made, mapped);
                    else if (value is UnityEventBase) field.SetValue(made, Activator.CreateInstance(field.FieldType));
                }
        copy.transform.SetParent(parent, worldPositionStays);
        foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.Call("Awake");
        return copy;
    }

    private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> copies)
    {
        var copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
        copy.activeSelf = original.activeSelf;
        copies[original] = copy;
        copies[original.transform] = copy.transform;
        copy.transform.CopyLayout(original.transform);
        foreach (Component component in original.components.Where(c => c is not Transform))
        {
            var made = (Component)component.MemberwiseCopy();
            made.gameObject = copy;
            copy.components.Add(made);
            copies[component] = made;
        }
        foreach (Transform child in original.transform.children)
            CopyTree(child.gameObject, copies).transform.SetParent(copy.transform, false);
        return copy;
    }

    internal object MemberwiseCopy() => MemberwiseClone();

    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
    {
        GameObject[] active = live.Where(g => g.activeInHierarchy).ToArray();
        return typeof(T) == typeof(GameObject) ? active.OfType<T>().ToArray() : active.SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>().ToArray();
    }

    internal static MonoBehaviour[] Behaviours() =>
        live.ToArray().SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>().ToArray();
}

public enum FindObjectsSortMode
{
    None
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private readonly Transform transformComponent;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transformComponent = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transformComponent.gameObject = this;
        this.components.Add(transformComponent);
        Track(this);
        foreach (Type type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(type);
    }

    public Transform transform => transformComponent;
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only sets the flag: no OnEnable or OnDisable runs and no pending Awake fires, unlike Unity's
    /// SetActive.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    /// <summary>
    /// Awake runs here at once even when the object is inactive, whereas Unity waits until the
    /// object is first active.
    /// </summary>
    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true)!;
        component.gameObject = this;
        components.Add(component);
        (component as MonoBehaviour)?.Call("Awake");
        return component;
    }

    public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault()!;
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return Array.Empty<T>();
        return GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public T GetComponentInParent<T>()
    {
        for (Transform? t = transform; t != null; t = t.parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default!;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    /// <summary>
    /// Changing enabled calls neither OnEnable nor OnDisable here, as Unity would.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    private bool started;

    internal void Call(string method)
    {
        for (Type? type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            MethodInfo? found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (found != null) { found.Invoke(this, null); return; }
        }
    }

    internal void Frame()
    {
        if (destroyed || !enabled || !gameObject.activeInHierarchy) return;
        if (!started) { started = true; Call("Start"); }
        if (!destroyed) Call("Update");
    }
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Transform? parent { get; private set; }
    public virtual Vector3 position { get; set; }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];

    /// <summary>
    /// worldPositionStays is ignored, so local values never change; when it is true, Unity adjusts
    /// them to keep the world position.
    /// </summary>
    public void SetParent(Transform? newParent, bool worldPositionStays)
    {
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
    }

    public void SetAsLastSibling()
    {
        if (parent == null) return;
        parent.children.Remove(this);
        parent.children.Add(this);
    }

    public bool IsChildOf(Transform other)
    {
        for (Transform? t = this; t != null; t = t.parent) if (t == other) return true;
        return false;
    }

    internal virtual void CopyLayout(Transform source) => position = source.position;
}

/// <summary>Layout in screen pixels: a screen-space overlay canvas, or a root, spans the screen.</summary>
public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);
    public Vector2 anchoredPosition { get; set; }

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
    }

    private (Vector2 min, Vector2 max) ScreenBounds()
    {
        Canvas? canvas = gameObject.GetComponent<Canvas>();
        if ((canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay) || parent is not RectTransform parentRect)
            return (Vector2.zero, new Vector2(Screen.width, Screen.height));
        (Vector2 parentMin, Vector2 parentMax) = parentRect.ScreenBounds();
        Vector2 size = parentMax - parentMin;
        return (parentMin + Vector2.Scale(anchorMin, size) + offsetMin, parentMin + Vector2.Scale(anchorMax, size) + offsetMax);
    }

    public Rect rect
    {
        get
        {
            (Vector2 min, Vector2 max) = ScreenBounds();
            Vector2 size = max - min;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    public override Vector3 position
    {
        get { (Vector2 min, Vector2 max) = ScreenBounds(); Vector2 at = min + Vector2.Scale(max - min, pivot); return new Vector3(at.x, at.y, 0f); }
        // Setting position does nothing here, whereas in Unity it moves the rect.
        set { }
    }

    public void GetWorldCorners(Vector3[] corners)
    {
        (Vector2 min, Vector2 max) = ScreenBounds();
        corners[0] = new Vector3(min.x, min.y, 0f);
        corners[1] = new Vector3(min.x, max.y, 0f);
        corners[2] = new Vector3(max.x, max.y, 0f);
        corners[3] = new Vector3(max.x, min.y, 0f);
    }

    internal override void CopyLayout(Transform source)
    {
        if (source is not RectTransform from) return;
        anchorMin = from.anchorMin; anchorMax = from.anchorMax; pivot = from.pivot; sizeDelta = from.sizeDelta; anchoredPosition = from.anchoredPosition;
    }
}

public static class RectTransformUtility
{
    /// <summary>
    /// The camera is ignored, which matches Unity only for a null camera; given a camera, Unity
    /// projects the point through it.
    /// </summary>
    public static Vector2 WorldToScreenPoint(Camera? camera, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);

    /// <summary>
    /// Always succeeds and ignores the camera, while Unity returns false when the screen ray misses
    /// the rect's plane.
    /// </summary>
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera? camera, out Vector2 localPoint)
    {
        Vector3 pivot = rect.position;
        localPoint = new Vector2(screenPoint.x - pivot.x, screenPoint.y - pivot.y);
        return true;
    }
}

public enum RenderMode
{
    ScreenSpaceOverlay,
    ScreenSpaceCamera
}

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public bool overrideSorting { get; set; }
    public int sortingOrder { get; set; }
    public Camera? worldCamera { get; set; }
}

public sealed class CanvasRenderer : Component
{
}

public class Camera : Behaviour
{
}

public sealed class Material : Object
{
}

public sealed class Sprite : Object
{
}

public static class Screen
{
    /// <summary>
    /// Settable here and fixed at its starting size, whereas Unity's width and height are read-only
    /// and follow the window.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public enum CursorLockMode
{
    None,
    Locked
}

public static class Cursor
{
    /// <summary>
    /// Starts Locked here, whereas Unity starts at None.
    /// </summary>
    public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    public static bool visible { get; set; }
}

public enum KeyCode
{
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightControl = 305, LeftControl = 306
}

/// <summary>Key state that a run presses (down for the next frame) and holds.</summary>
public static class Input
{
    private static readonly HashSet<KeyCode> held = new(), down = new();
    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    public static void Press(KeyCode key) => down.Add(key);
    public static void Hold(KeyCode key, bool pressed) { if (pressed) held.Add(key); else held.Remove(key); }
    internal static void EndFrame() => down.Clear();
}

public static class Time
{
    public static float time { get; private set; }

    /// <summary>Runs one frame: time advances, then Start once and Update on each live, enabled behaviour.</summary>
    public static void Frame(float deltaTime = 0.1f)
    {
        time += deltaTime;
        foreach (MonoBehaviour behaviour in Object.Behaviours()) behaviour.Frame();
        Input.EndFrame();
    }
}

public static class Mathf
{
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Abs(float value) => Math.Abs(value);
    public static int CeilToInt(float value) => (int)Math.Ceiling(value);
    public static int RoundToInt(float value) => (int)Math.Round(value);
}

/// <summary>
/// Record equality compares components exactly, whereas Unity's Vector2 == treats vectors within a
/// small epsilon as equal.
/// </summary>
public record struct Vector2(float x, float y)
{
    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
}

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 zero => new(0f, 0f, 0f);
    public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
}

public record struct Color(float r, float g, float b, float a = 1f)
{
    public static Color white => new(1f, 1f, 1f);
}

public record struct Rect(float x, float y, float width, float height)
{
    public float xMin => x;
    public float yMax => y + height;
    public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
}
