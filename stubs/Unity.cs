// Stand-in for the Unity engine: the members called here, transforms that carry a translation only,
// and Time.RunFrame, which is not engine API: it runs one frame for the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal static readonly List<Object> All = new List<Object>();
    internal const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    private static readonly MethodInfo Shallow = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    internal bool destroyed;

    public Object() => All.Add(this);

    public virtual string name { get; set; }

    public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

    /// <summary>
    /// Destruction is immediate here and takes only GameObjects: the tree is detached, marked and
    /// sent OnDestroy at once, while Unity destroys at frame end and also accepts a single
    /// component.
    /// </summary>
    public static void Destroy(Object obj)
    {
        var gameObject = (GameObject)obj;
        gameObject.transform.parent = null;
        foreach (var component in gameObject.GetComponentsInChildren<Component>())
        {
            component.destroyed = component.gameObject.destroyed = true;
            (component as MonoBehaviour)?.Call("OnDestroy");
        }
    }

    // References inside the copy point at the copies; plain data objects are copied.
    public static GameObject Instantiate(GameObject original)
    {
        // Copies keep the original's name, get no Awake and have every field copied, private or
        // not; Unity appends "(Clone)", calls Awake on active objects and copies serialized fields
        // only.
        var copies = new Dictionary<object, object>();
        foreach (var component in original.GetComponentsInChildren<Component>())
            foreach (Object obj in new Object[] { component, component.gameObject })
                copies.TryAdd(obj, Shallow.Invoke(obj, null));
        foreach (Object copy in copies.Values)
        {
            CopyFields(copy, copies);
            All.Add(copy);
        }
        var root = (GameObject)copies[original];
        root.transform.parent = null;
        return root;
    }

    private static void CopyFields(object target, Dictionary<object, object> copies)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
            foreach (var field in type.GetFields(Declared))
                field.SetValue(target, Copy(field.GetValue(target), copies));
    }

    private static object Copy(object value, Dictionary<object, object> copies)
    {
        if (value is Object obj)
            return copies.TryGetValue(obj, out var copy) ? copy : obj;
        if (value == null || value is ValueType || value is string)
            return value;
        if (value is IList list)
        {
            var items = (IList)(value is Array array ? array.Clone() : Activator.CreateInstance(value.GetType(), list));
            for (int i = 0; i < items.Count; i++)
                items[i] = Copy(items[i], copies);
            return items;
        }
        var data = Shallow.Invoke(value, null);
        CopyFields(data, copies);
        return data;
    }
}

public class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();

    public GameObject(string name) => AddComponent<Transform>().name = name;

    public Transform transform => (Transform)components[0];

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        components.Add(component);
        (component as MonoBehaviour)?.Call("Awake");
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree().OfType<T>().ToArray();

    private IEnumerable<Component> Tree() => components.Concat(transform.children.SelectMany(child => child.gameObject.Tree()));
}

public class Component : Object
{
    public GameObject gameObject;

    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>() => GetComponent<T>() is T found ? found : transform.parent ? transform.parent.GetComponentInParent<T>() : default;
}

public class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();
    private Transform _parent;
    public Vector3 localPosition;

    public Transform parent
    {
        get => _parent;
        set
        {
            _parent?.children.Remove(this);
            _parent = value;
            value?.children.Add(this);
        }
    }

    public Vector3 position
    {
        get => _parent ? _parent.position + localPosition : localPosition;
        set => localPosition = _parent ? value - _parent.position : value;
    }

    public Matrix4x4 localToWorldMatrix => Matrix4x4.Translate(position);
    public Matrix4x4 worldToLocalMatrix => Matrix4x4.Translate(-position);

    /// <summary>
    /// Only direct children match, by exact name; Unity's Find also takes a slash-separated path.
    /// </summary>
    public Transform Find(string name) => children.FirstOrDefault(child => child.name == name);
}

public class MonoBehaviour : Component
{
    internal void Call(string method) => GetType().GetMethod(method, Declared)?.Invoke(this, null);
}

public class Renderer : Component
{
    public Material[] sharedMaterials;
    public Material sharedMaterial => sharedMaterials.FirstOrDefault();
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh;
    public Transform[] bones;
    public Transform rootBone;
    public Bounds localBounds;
}

public class Mesh : Object
{
    public Vector3[] vertices;
    public BoneWeight[] boneWeights;
    public Matrix4x4[] bindposes;
    public bool isReadable;
    public int subMeshCount;

    // Nothing is drawn here.
    public void SetTriangles(int[] triangles, int submesh) { }
}

public struct BoneWeight
{
    public int boneIndex0;
    public float weight0;
}

public class Shader : Object
{
    internal Shader(string name) => this.name = name;

    public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(shader => shader.name == name);
}

public class Material : Object
{
    public Shader shader;
    public Color color;

    public Material(Shader shader) => this.shader = shader;
    /// <summary>
    /// Only name, shader and color are copied; Unity's copy takes all the source's shader
    /// properties.
    /// </summary>
    public Material(Material source) => (name, shader, color) = (source.name, source.shader, source.color);

    // Nothing is drawn here.
    public void SetFloat(string name, float value) { }
}

public static class Resources
{
    /// <summary>
    /// Destroyed objects stay in All and are returned too; Unity does not return destroyed objects.
    /// </summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().ToArray();
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

    public static Vector3 zero => default;
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta) =>
        (target - current).magnitude <= maxDistanceDelta ? target : current + (target - current) * (maxDistanceDelta / (target - current).magnitude);
}

public struct Matrix4x4
{
    private Vector3 _translation;

    public static Matrix4x4 Translate(Vector3 vector) => new Matrix4x4 { _translation = vector };

    public Matrix4x4 inverse => Translate(-_translation);

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => Translate(a._translation + b._translation);

    public Vector3 MultiplyPoint3x4(Vector3 point) => point + _translation;
}

public struct Bounds
{
    public Vector3 center, size;

    public Bounds(Vector3 center, Vector3 size) => (this.center, this.size) = (center, size);
}

public static class Mathf
{
    public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
}

public static class Time
{
    private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();

    public static float deltaTime { get; private set; }

    /// <summary>
    /// Only Start and LateUpdate run, one script at a time; Unity also runs Update and calls all
    /// pending Starts before any update of that frame.
    /// </summary>
    public static void RunFrame(float seconds)
    {
        deltaTime = seconds;
        foreach (var script in Object.All.OfType<MonoBehaviour>().ToArray())
        {
            if (script && Started.Add(script))
                script.Call("Start");
            if (script)
                script.Call("LateUpdate");
        }
    }
}
