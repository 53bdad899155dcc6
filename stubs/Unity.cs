// Stand-in for the engine (UnityEngine), with Scene, its loop, which a program or test runs itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum HideFlags { None, HideAndDontSave }
public enum QueryTriggerInteraction { UseGlobal, Ignore }

public class Object
{
    public string name;
    public HideFlags hideFlags;
    /// <summary>
    /// Removes the component at once and nothing else, whereas Unity defers destruction to the end
    /// of the frame, destroys a whole GameObject when given one, and afterwards makes the destroyed
    /// object compare equal to null.
    /// </summary>
    public static void Destroy(Object obj) => (obj as Component)?.gameObject.components.Remove((Component)obj);
    public static T FindObjectOfType<T>() => Scene.Objects.Where(o => o.activeSelf).Select(o => o.GetComponent<T>()).FirstOrDefault(c => c != null);
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();
    public readonly Transform transform = new();
    public int layer;
    public bool activeSelf { get; private set; } = true;
    public GameObject(string name) { this.name = name; Scene.Objects.Add(this); }
    public void SetActive(bool value) => activeSelf = value;
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T AddComponent<T>() where T : Component, new() { var c = new T { gameObject = this }; components.Add(c); Scene.Call(c, "Awake"); return c; }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
}

public class MonoBehaviour : Component { internal bool started; }
public class Transform { public Vector3 position, forward = new(0, 0, 1); }
public class Collider : Component { public bool enabled = true; public float radius = 0.5f; }
public class Renderer : Component { public Material material = new(); }
public class Material { public Color color = new(1, 1, 1, 1); }
public class Animator { public readonly List<string> triggers = new(); public void SetTrigger(string name) => triggers.Add(name); }
public static class Time { public static float deltaTime; }
public struct Color(float r, float g, float b, float a) { public float r = r, g = g, b = b, a = a; }
public struct Ray(Vector3 origin, Vector3 direction) { public Vector3 origin = origin, direction = direction.normalized; }
public struct RaycastHit { public Collider collider; public float distance; }

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 down => new(0, -1, 0);
    public float magnitude => (float)Math.Sqrt(Dot(this, this));
    /// <summary>
    /// A zero vector gives NaN components here, where Unity returns the zero vector for a near-zero
    /// length.
    /// </summary>
    public Vector3 normalized => this * (1 / magnitude);
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + b * -1;
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
}

// Colliders are spheres; a ray hits the nearest.
public static class Physics
{
    static IEnumerable<Collider> In(int layerMask) =>
        Scene.Objects.Where(o => o.activeSelf && (layerMask & 1 << o.layer) != 0).SelectMany(o => o.components.OfType<Collider>()).Where(c => c.enabled);

    /// <summary>
    /// The trigger setting is ignored here, where Unity's Ignore would skip trigger colliders.
    /// </summary>
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = In(layerMask).Select(c => new RaycastHit { collider = c, distance = Vector3.Dot(c.transform.position - ray.origin, ray.direction) })
            .Where(h => h.distance >= 0 && h.distance < maxDistance && (h.collider.transform.position - ray.origin - ray.direction * h.distance).magnitude <= h.collider.radius)
            .OrderBy(h => h.distance).FirstOrDefault();
        return hitInfo.collider != null;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
        Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
    {
        var found = In(layerMask).Where(c => (c.transform.position - position).magnitude <= radius + c.radius).Take(results.Length).ToArray();
        found.CopyTo(results, 0);
        return found.Length;
    }
}

// Run plays a frame: Start once, then Update, on each behaviour that has them.
public static class Scene
{
    internal static readonly List<GameObject> Objects = new();
    public static void Clear() => Objects.Clear();

    public static void Run(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        foreach (var behaviour in Objects.Where(o => o.activeSelf).SelectMany(o => o.components).OfType<MonoBehaviour>().ToList())
        {
            if (!behaviour.started) Call(behaviour, "Start");
            behaviour.started = true;
            Call(behaviour, "Update");
        }
    }

    internal static void Call(Component component, string method) => component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
}
