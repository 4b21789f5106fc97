// Stand-in for Unity's UnityEngine assembly: only what the mod, the example and the tests call. There is no
// renderer or sound device: the host steps frames with Time.Step, and AudioSource.Play prints a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using static System.FormattableString;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => default(Vector3);
    public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public override string ToString() => Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

    /// <summary>Degrees, turned about Z, then X, then Y, as Unity does.</summary>
    public static Quaternion Euler(float x, float y, float z) => Turn(y, 0, 1, 0) * Turn(x, 1, 0, 0) * Turn(z, 0, 0, 1);

    private static Quaternion Turn(float degrees, float ax, float ay, float az)
    {
        float s = (float)Math.Sin(degrees * Math.PI / 360.0);
        return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(degrees * Math.PI / 360.0));
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
        return new Vector3(r.x, r.y, r.z);
    }

    public override string ToString() => Invariant($"({x:F5}, {y:F5}, {z:F5}, {w:F5})");
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public override string ToString() => Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
}

public struct Rect
{
    public Rect(float x, float y, float width, float height) { }
}

public class Object
{
    // Every object not yet destroyed.
    internal static readonly List<Object> Live = new List<Object>();
    private bool _destroyed;
    private float _dueTime = float.MaxValue;

    public Object() => Live.Add(this);
    public string name { get; set; }
    public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        // The original must be a GameObject here, or the cast throws; Unity accepts any object.
        GameObject copy = ((GameObject)(Object)original).Copy(null, "(Clone)");
        copy.transform.position = position;
        copy.transform.localRotation = rotation;
        return (T)(Object)copy.Wake();
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        if (original is GameObject go) return (T)(Object)go.Copy(parent, "(Clone)").Wake();
        // A component is copied alone and shallowly here; Unity clones its whole GameObject.
        Object copy = (Object)original.MemberwiseClone();
        Live.Add(copy);
        copy.name += "(Clone)";
        return (T)copy;
    }

    /// <summary>
    /// Destroyed at once here; Unity waits until after the current Update loop.
    /// </summary>
    public static void Destroy(Object obj) => obj.Kill();
    public static void Destroy(Object obj, float t) => obj._dueTime = Time.time + t;

    internal virtual void Kill()
    {
        _destroyed = true;
        Live.Remove(this);
    }

    internal static void DestroyDue()
    {
        foreach (Object due in Live.Where(o => o._dueTime <= Time.time).ToList()) due.Kill();
    }

    /// <summary>Copies Unity's own components whole, a script's public fields, and serializable classes deeply.</summary>
    internal static object CopyFields(object from, object to)
    {
        for (Type t = from.GetType(); t != typeof(Component) && t != typeof(object); t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (f.IsPublic || t.Assembly == typeof(Object).Assembly) f.SetValue(to, CopyValue(f.GetValue(from)));
        return to;
    }

    private static object CopyValue(object v)
    {
        if (v is Array array)
        {
            array = (Array)array.Clone();
            for (int i = 0; i < array.Length; i++) array.SetValue(CopyValue(array.GetValue(i)), i);
            return array;
        }
        if (v == null || v is Object || v is string || v.GetType().IsValueType || !v.GetType().IsSerializable) return v;
        return CopyFields(v, Activator.CreateInstance(v.GetType(), true));
    }
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new List<Component>();
    private bool _active = true;

    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
    }

    public Transform transform => (Transform)_components[0];
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only sets the flag: no Awake, OnEnable or OnDisable runs, unlike Unity.
    /// </summary>
    public void SetActive(bool value) => _active = value;
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component c = Attach((Component)Activator.CreateInstance(type, true));
        // Start runs here together with Awake; Unity delays Start until before the object's first
        // Update.
        if (activeInHierarchy) c.Call("Awake", "OnEnable", "Start");
        return c;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

    /// <summary>
    /// includeInactive is ignored and inactive children are always searched; Unity does that only
    /// when it is true.
    /// </summary>
    public T GetComponentInChildren<T>(bool includeInactive)
    {
        T found = GetComponent<T>();
        foreach (Transform child in transform.Children)
            if (found == null) found = child.gameObject.GetComponentInChildren<T>(includeInactive);
        return found;
    }

    private Component Attach(Component c)
    {
        c.gameObject = this;
        _components.Add(c);
        return c;
    }

    internal GameObject Copy(Transform parent, string suffix)
    {
        GameObject copy = new GameObject(name + suffix) { _active = _active };
        Transform t = copy.transform;
        t.SetParent(parent, false);
        t.localPosition = transform.localPosition;
        t.localRotation = transform.localRotation;
        t.localScale = transform.localScale;
        foreach (Component c in _components.Skip(1)) copy.Attach((Component)CopyFields(c, Activator.CreateInstance(c.GetType(), true)));
        foreach (Transform child in transform.Children) child.gameObject.Copy(t, "");
        return copy;
    }

    internal GameObject Wake()
    {
        if (!activeInHierarchy) return this;
        foreach (Component c in _components.ToList()) c.Call("Awake", "OnEnable", "Start");
        foreach (Transform child in transform.Children.ToList()) child.gameObject.Wake();
        return this;
    }

    internal override void Kill()
    {
        foreach (Transform child in transform.Children.ToList()) child.gameObject.Kill();
        bool active = activeInHierarchy;
        foreach (Component c in _components)
        {
            if (active) c.Call("OnDisable");
            c.Call("OnDestroy");
            c.Kill();
        }
        transform.SetParent(null, false);
        base.Kill();
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();

    internal void Call(params string[] methods)
    {
        foreach (string m in methods)
            GetType().GetMethod(m, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }
}

public class MonoBehaviour : Component
{
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new List<Transform>();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

    public Vector3 position
    {
        get => parent ? parent.TransformPoint(localPosition) : localPosition;
        set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
    }

    /// <summary>With worldPositionStays, only the world position is kept.</summary>
    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 world = position;
        parent?.Children.Remove(this);
        parent = p;
        p?.Children.Add(this);
        // Unity keeps world rotation and scale as well.
        if (worldPositionStays) position = world;
    }

    public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 local = localPosition + localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
        return parent ? parent.TransformPoint(local) : local;
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 v = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(p) : p) - localPosition);
        return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
    }
}

public static class Time
{
    public static float deltaTime { get; private set; }
    public static float time { get; private set; }

    /// <summary>Not Unity's: the host's frame.</summary>
    public static void Step(float dt)
    {
        deltaTime = dt;
        time += dt;
        // Only LateUpdate runs; Unity also runs Update each frame.
        foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToList())
            if (b.gameObject.activeInHierarchy) b.Call("LateUpdate");
        Object.DestroyDue();
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}

public class Mesh : Object
{
    private Vector3[] _vertices = new Vector3[0];
    public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
    public Vector2[] uv { get; set; }
    public int[] triangles { get; set; }

    // For the renderer, which is not here.
    public void RecalculateNormals() { }
    public void RecalculateBounds() { }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    public Material sharedMaterial { get; set; }
}

public class MeshRenderer : Renderer
{
}

public class Shader : Object
{
    /// <summary>
    /// Any name gives a new shader; Unity returns null for a name it lacks.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
}

/// <summary>Its shader has just the properties that were set on it.</summary>
public class Material : Object
{
    private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

    public Material(Shader shader) { }

    public Material(Material source) => _properties = new Dictionary<string, object>(source._properties);

    public bool HasProperty(string name) => _properties.ContainsKey(name);
    public void SetTexture(string name, Texture value) => _properties[name] = value;
    public void SetFloat(string name, float value) => _properties[name] = value;
    public Color color { set => _properties["_Color"] = value; }

    public Texture mainTexture
    {
        get => _properties.TryGetValue("_MainTex", out object t) ? (Texture)t : null;
        set => _properties["_MainTex"] = value;
    }
}

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
}

public class Texture2D : Texture
{
    private Color[] _pixels;

    public Texture2D(int width, int height) => Resize(width, height);

    internal void Resize(int w, int h)
    {
        width = w;
        height = h;
        _pixels = new Color[w * h];
    }

    public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
    /// <summary>
    /// Coordinates outside the texture throw or read another row; Unity clamps or repeats them by
    /// wrap mode.
    /// </summary>
    public Color GetPixel(int x, int y) => _pixels[y * width + x];

    // For the graphics card, which is not here.
    public void Apply() { }
}

public static class ImageConversion
{
    /// <summary>Reads only the size in the PNG header.</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        if (data.Length < 24 || data[0] != 0x89 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
        // No pixels are decoded, so every pixel stays zero; Unity decodes PNG and JPG data.
        tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
        return true;
    }

    private static int BigEndian(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];
}

public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    /// <summary>
    /// rect and pivot are ignored; Unity takes only the rect's part of the texture.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
}

public class AudioClip : Object
{
    private float[] _data;
    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => samples / (float)frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

    public bool SetData(float[] data, int offsetSamples)
    {
        data.CopyTo(_data, offsetSamples * channels);
        return true;
    }
}

public class AudioSource : Component
{
    public AudioClip clip { get; set; }
    public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

    public void Play() => Console.WriteLine(Invariant(
        $"AudioSource.Play: {clip.name}, {clip.samples} samples, mixer {outputAudioMixerGroup?.name ?? "none"}, at {transform.position}"));
}
