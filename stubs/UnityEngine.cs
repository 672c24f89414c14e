// Plain stand-in for the Unity engine: only what the Fish Breeding mod and its host use.
// Prefabs live under an inactive holder, outside the scene: no Awake or Update, not found, not hit.
// Rotation and scale are not modelled; colliders are axis-aligned boxes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed, bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        /// <summary>
        /// worldPositionStays is ignored: the copy keeps the original's local position under
        /// parent, as Unity does only when the flag is false.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = Clone(original, parent, "(Clone)");
            Engine.Wake(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Clone(original, null, "(Clone)");
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            Engine.Wake(copy);
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.Components.OfType<T>()).ToArray();

        /// <summary>
        /// Destruction is immediate here, while Unity's Destroy waits until the end of the current
        /// frame, so the object and its components already compare equal to null on the next line
        /// of the caller.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            if (obj == null)
            {
                return;
            }
            obj.transform.SetParent(null);
            List<GameObject> all = obj.Hierarchy().ToList();
            foreach (MonoBehaviour behaviour in all.SelectMany(o => o.Components.OfType<MonoBehaviour>()))
            {
                Engine.Invokes.RemoveAll(i => i.Target == behaviour);
                if (behaviour.awoken)
                {
                    Engine.Call(behaviour, "OnDestroy");
                }
            }
            foreach (GameObject o in all)
            {
                o.Components.ForEach(c => c.destroyed = true);
                o.destroyed = true;
                Engine.Objects.Remove(o);
            }
        }

        // A new hierarchy: components made anew by their constructors, public fields copied
        // (values of [Serializable] classes as copies), as Unity's serialisation does.
        private static GameObject Clone(GameObject original, Transform parent, string suffix)
        {
            GameObject copy = new GameObject(original.name + suffix) { layer = original.layer };
            copy.activeSelf = original.activeSelf;
            copy.transform.SetParent(parent);
            foreach (Component component in original.Components)
            {
                Component fresh = component is Transform ? copy.transform : (Component)Activator.CreateInstance(component.GetType(), true);
                foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    object value = field.GetValue(component);
                    if (value != null && value.GetType().IsClass && value.GetType().IsSerializable && !(value is string) && !(value is Object))
                    {
                        value = MemberwiseCloneMethod.Invoke(value, null);
                    }
                    field.SetValue(fresh, value);
                }
                if (fresh != copy.transform)
                {
                    copy.Attach(fresh);
                }
            }
            foreach (Transform child in original.transform.Children.ToArray())
            {
                Clone(child.gameObject, copy.transform, "");
            }
            return copy;
        }

        private static readonly MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Engine.Objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed && (transform.Parent == null || transform.Parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            Engine.Wake(this);
        }

        /// <summary>
        /// Only Awake runs here; Unity also calls OnEnable at once and Start before the next
        /// Update, neither of which this stub ever calls.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            Engine.Wake(this);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Inactive objects are searched too; Unity's GetComponentInParent without includeInactive
        /// skips components on inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.Parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Hierarchy().Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.Components.OfType<T>()).ToArray();

        internal void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        internal IEnumerable<GameObject> Hierarchy() =>
            new[] { this }.Concat(transform.Children.SelectMany(c => c.gameObject.Hierarchy()));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            Engine.Invokes.Add(new Engine.Invoke { Target = this, Method = methodName, Next = Time.time + time, Rate = repeatRate });

        public void CancelInvoke(string methodName) =>
            Engine.Invokes.RemoveAll(i => i.Target == this && i.Method == methodName);
    }

    public sealed class Transform : Component
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get => Parent == null ? localPosition : Parent.position + localPosition;
            set => localPosition = Parent == null ? value : value - Parent.position;
        }

        public Vector3 forward => new Vector3(0f, 0f, 1f);

        internal void SetParent(Transform parent)
        {
            Parent?.Children.Remove(this);
            Parent = parent;
            parent?.Children.Add(this);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp(t, 0f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        public static float value => (float)Source.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + value * (maxInclusive - minInclusive);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    /// <summary>
    /// Bodies only drift by their velocity in Engine.Step, with no gravity, drag or collisions as
    /// in Unity, so a moving fish passes through a wall unless other code stops it.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public sealed class Sprite : Object
    {
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, "piece" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public enum QueryTriggerInteraction
    {
        Ignore = 1
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>
        /// Unlike Unity's RaycastAll, whose result order is undefined, hits come sorted nearest
        /// first, which LookAndPress relies on by taking hits[0]; a box the ray starts inside is
        /// hit at distance 0, though Unity leaves out colliders that contain the ray's origin.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SphereCastAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);

        // The ray against each box grown by the radius; hits come nearest first.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            var hits = new List<KeyValuePair<float, Collider>>();
            foreach (BoxCollider box in Boxes(layerMask, queryTriggerInteraction))
            {
                Vector3 o = origin - (box.transform.position + box.center);
                float[] from = { o.x, o.y, o.z }, along = { d.x, d.y, d.z }, half = { box.size.x / 2 + radius, box.size.y / 2 + radius, box.size.z / 2 + radius };
                float near = 0f, far = maxDistance;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(along[i]) < 1e-6f)
                    {
                        far = Math.Abs(from[i]) > half[i] ? -1f : far;
                        continue;
                    }
                    float t1 = (-half[i] - from[i]) / along[i], t2 = (half[i] - from[i]) / along[i];
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far)
                {
                    hits.Add(new KeyValuePair<float, Collider>(near, box));
                }
            }
            return hits.OrderBy(h => h.Key).Select(h => new RaycastHit { collider = h.Value }).ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Boxes(layerMask, queryTriggerInteraction).Where(box =>
            {
                Vector3 o = position - (box.transform.position + box.center);
                Vector3 outside = new Vector3(Math.Max(Math.Abs(o.x) - box.size.x / 2, 0f), Math.Max(Math.Abs(o.y) - box.size.y / 2, 0f), Math.Max(Math.Abs(o.z) - box.size.z / 2, 0f));
                return outside.sqrMagnitude <= radius * radius;
            }).ToArray<Collider>();

        private static IEnumerable<BoxCollider> Boxes(int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Object.FindObjectsOfType<BoxCollider>().Where(box => box.enabled && (layerMask & (1 << box.gameObject.layer)) != 0
                && !(box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore));
    }

    // A bundle file here is plain text: the line "PlainAssetBundle", then one asset name a line.
    // Each asset loads as a blank placeholder model: a renderer and one enabled 1 m box collider.
    public sealed class AssetBundle : Object
    {
        private string[] _names;

        public static AssetBundle LoadFromFile(string path)
        {
            // A missing file throws here, where Unity's LoadFromFile returns null.
            string[] lines = File.ReadAllLines(path);
            return lines.Length > 0 && lines[0] == "PlainAssetBundle" ? new AssetBundle { _names = lines.Skip(1).Where(l => l.Length > 0).ToArray() } : null;
        }

        public string[] GetAllAssetNames() => (string[])_names.Clone();

        /// <summary>
        /// Every call builds a new prefab, whereas Unity returns the same loaded asset for the same
        /// name.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_names.Contains(name))
            {
                return null;
            }
            GameObject model = Engine.NewPrefab(Path.GetFileNameWithoutExtension(name));
            model.AddComponent<Renderer>();
            model.AddComponent<BoxCollider>();
            return model as T;
        }
    }

    /// <summary>The host's side of the engine: prefabs, the frame step and the scene reset.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Invoke> Invokes = new List<Invoke>();
        private static GameObject _prefabs;

        internal static Transform Prefabs
        {
            get
            {
                if (_prefabs == null)
                {
                    _prefabs = new GameObject("Prefabs") { activeSelf = false };
                }
                return _prefabs.transform;
            }
        }

        /// <summary>A new object outside the scene, as a prefab.</summary>
        public static GameObject NewPrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(Prefabs);
            return prefab;
        }

        /// <summary>One frame: time moves on, due InvokeRepeating calls fire, bodies move, Update runs.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (Invoke invoke in Invokes.ToArray())
            {
                for (; invoke.Next <= Time.time && Invokes.Contains(invoke); invoke.Next += invoke.Rate)
                {
                    Call(invoke.Target, invoke.Method);
                }
            }
            foreach (GameObject o in Objects.ToArray())
            {
                foreach (Component component in o.activeInHierarchy ? o.Components.ToArray() : new Component[0])
                {
                    if (component is Rigidbody body)
                    {
                        body.position += body.velocity * deltaTime;
                    }
                    else if (component is MonoBehaviour behaviour && behaviour.enabled && behaviour != null)
                    {
                        Call(behaviour, "Update");
                    }
                }
            }
        }

        /// <summary>Destroys every object in the scene and starts the clock anew.</summary>
        public static void Clear()
        {
            foreach (GameObject o in Objects.Where(o => o.transform.Parent == null).ToArray())
            {
                Object.Destroy(o);
            }
            Invokes.Clear();
            Time.time = 0f;
        }

        internal static void Wake(GameObject obj)
        {
            foreach (MonoBehaviour behaviour in obj.activeInHierarchy ? obj.GetComponentsInChildren<MonoBehaviour>(false) : new MonoBehaviour[0])
            {
                if (!behaviour.awoken)
                {
                    behaviour.awoken = true;
                    Call(behaviour, "Awake");
                }
            }
        }

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);

        internal sealed class Invoke
        {
            internal MonoBehaviour Target;
            internal string Method;
            internal float Next;
            internal float Rate;
        }
    }
}
