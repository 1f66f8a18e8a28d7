// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        [NonSerialized] string objectName = "";
        [NonSerialized] internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null and converts to false, as in Unity.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a is null ? !b : b is null ? !a : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        // Destroy runs at the end of the frame in which t seconds have passed.
        public static void Destroy(Object obj, float t = 0f) { if (obj) StandInEngine.pending.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) { if (obj) StandInEngine.Kill(obj); }
        public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Clone(original, null, false, (position, rotation));
        public static T[] FindObjectsOfType<T>() where T : Object =>
            StandInEngine.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        internal Object Copy() => (Object)MemberwiseClone();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool self = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.go = this;
            components.Add(transform);
            StandInEngine.objects.Add(this);
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public bool activeSelf => self;
        public bool activeInHierarchy => self && (transform.parentTransform is null || transform.parentTransform.go.activeInHierarchy);
        public void SetActive(bool value) { if (self != value) StandInEngine.ChangeActivity(this, () => self = value); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.go = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                StandInEngine.Register(behaviour);
                if (activeInHierarchy) StandInEngine.Activate(behaviour);
            }
            return component;
        }
        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        // The object searched from always counts; below it, children switched off (activeSelf false)
        // are skipped unless includeInactive. Prefabs held under an inactive parent search like assets.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children)
                if (includeInactive || child.go.self) Collect(child.go, found, includeInactive);
        }
        internal List<GameObject> Tree()
        {
            var list = new List<GameObject> { this };
            for (int i = 0; i < list.Count; i++) list.AddRange(list[i].transform.children.Select(c => c.go));
            return list;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            go.AddComponent<MeshRenderer>();
            // Plane and Quad get a CapsuleCollider here, whereas Unity gives those two a
            // MeshCollider and uses a CapsuleCollider only for Capsule and Cylinder.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go?.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (this is MonoBehaviour m) StandInEngine.EnabledChanged(m); }
        }
        public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // awoken: Awake ran; started: Start ran; live: OnEnable ran and OnDisable has not since.
        [NonSerialized] internal bool awoken, started, live;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the instance, whereas Unity's CreateInstance also calls Awake and
        /// OnEnable on the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        Vector3 localPos, scale = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        internal Transform() { }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => scale; set => scale = value; }
        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public Matrix4x4 localToWorldMatrix => parentTransform is null ? Matrix4x4.TRS(localPos, localRot, scale) : parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, scale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTransform is null ? localPos : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPos);
            set => localPos = parentTransform is null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentTransform is null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform is null ? scale : Vector3.Scale(parentTransform.lossyScale, scale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentTransform)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            StandInEngine.ChangeActivity(go, () => Attach(p));
            if (!worldPositionStays) return;
            position = wp; rotation = wr;
            localScale = p is null ? ws : Vector3.Scale(ws, Inverse(p.lossyScale));
        }
        static Vector3 Inverse(Vector3 s) => new Vector3(s.x != 0f ? 1f / s.x : 0f, s.y != 0f ? 1f / s.y : 0f, s.z != 0f ? 1f / s.z : 0f);
        internal void Attach(Transform p)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        // Offsets follow from the anchored position and size about the pivot, as in Unity.
        Vector2 pivotPoint = new Vector2(.5f, .5f), anchored, size = new Vector2(100f, 100f);
        internal RectTransform() { }
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(size, pivotPoint);
            set { Vector2 d = value - offsetMin; size -= d; anchored += Vector2.Scale(d, Vector2.one - pivotPoint); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(size, Vector2.one - pivotPoint);
            set { Vector2 d = value - offsetMax; size += d; anchored += Vector2.Scale(d, pivotPoint); }
        }
    }

    // Instantiate: clones the hierarchy without callbacks, copies fields (public and [SerializeField]
    // fields of game types, every field of engine types) with references into the hierarchy pointed
    // at their clones, places the clone, then wakes what is active.
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();

        internal static T Clone<T>(T original, Transform parent, bool stays, (Vector3 p, Quaternion r)? pose) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                // MemberwiseClone copies every field, including private and non-serialized ones,
                // and shares arrays, lists and other referenced instances with the original.
                // Unity's Instantiate copies only serialized fields and gives the clone its own
                // arrays and lists.
                var copy = original.Copy();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = Build(source, map, null);
            root.name = source.name + "(Clone)";
            foreach (var pair in map) if (pair.Key is Component c) CopyFields(c, pair.Value, map);
            Transform t = root.transform, from = source.transform;
            if (pose is { } given) { t.localPosition = given.p; t.localRotation = given.r; }
            else if (parent is null || stays) { t.localPosition = from.position; t.localRotation = from.rotation; }
            if (parent is not null)
            {
                t.Attach(parent);
                if (stays) { t.position = from.position; t.rotation = from.rotation; }
            }
            var tree = root.Tree();
            foreach (var go in tree) foreach (var m in go.components.OfType<MonoBehaviour>()) StandInEngine.Register(m);
            foreach (var go in tree)
                if (go.activeInHierarchy) foreach (var m in go.components.OfType<MonoBehaviour>().ToArray()) if (!m.destroyed) StandInEngine.Activate(m);
            return (T)map[original];
        }

        static GameObject Build(GameObject source, Dictionary<Object, Object> map, Transform parent)
        {
            var go = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = source.layer };
            go.self = source.self;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.Attach(parent);
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.go = go;
                go.components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.transform.children.ToArray()) Build(child.go, map, go.transform);
            return go;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (!fields.TryGetValue(type, out var list))
            {
                bool engine = type.Namespace != null && type.Namespace.StartsWith("UnityEngine");
                // Readonly fields pass this filter when they are public or marked SerializeField,
                // so they are copied, whereas Unity's serializer skips readonly fields.
                fields[type] = list = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsDefined(typeof(NonSerializedAttribute)) && (engine || f.IsPublic || f.IsDefined(typeof(SerializeField)))).ToArray();
            }
            return list;
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var f in Fields(type)) f.SetValue(target, Remap(f.GetValue(source), map));
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is null) return null;
            if (value is Object o) return map.TryGetValue(o, out var clone) ? clone : o;
            var type = value.GetType();
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                var element = type.GetElementType();
                if (!element.IsPrimitive && !element.IsEnum && !(element.IsValueType && element.Namespace == "UnityEngine"))
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(Remap(item, map));
                return list;
            }
            // Structs are copied whole (the value is already a boxed copy), then their serialized fields remapped.
            if (type.IsValueType && !type.IsPrimitive && !type.IsEnum && type.Namespace != "UnityEngine")
                foreach (var f in Fields(type)) f.SetValue(value, Remap(f.GetValue(value), map));
            // Any other reference, such as an instance of a plain class or a dictionary, is
            // returned unchanged, so the clone shares it with the original. Unity copies instances
            // of Serializable classes by value and leaves fields of types it cannot serialize at
            // their initial values.
            return value;
        }
    }
}
