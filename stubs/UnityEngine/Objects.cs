// Stand-in for the Unity engine's objects: Object, GameObject, components, the transform hierarchy
// and MonoBehaviour with its coroutines.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Cube exists in this stub, unlike Unity, which also offers Sphere, Capsule, Cylinder,
    /// Plane and Quad.
    /// </summary>
    public enum PrimitiveType { Cube }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        /// <summary>
        /// As in the engine, the object goes at the end of the frame; until then it still answers.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) Host.doomed.Add(obj); }
        internal virtual void Dispose() { destroyed = true; }
        public static implicit operator bool(Object o) => o != null;
        // A destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool noA = a is null || a.destroyed, noB = b is null || b.destroyed;
            return noA || noB ? noA && noB : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        public Transform transform { get; }
        public GameObject(string name = "New Game Object")
        {
            this.name = name; transform = new Transform(); Attach(transform);
            Host.objects.Add(this);
        }
        void Attach(Component component) { component.gameObject = this; components.Add(component); }
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new(); Attach(component); component.Added();
            return component;
        }
        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components) if (!component.destroyed && component is T found) return found;
            return null;
        }
        /// <summary>
        /// This only sets the flag; Unity also calls OnEnable or OnDisable on the object's enabled
        /// behaviours when the state changes.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        // A unit cube with a mesh, a renderer and a unit box collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var cube = new GameObject(type.ToString());
            cube.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube;
            cube.AddComponent<MeshRenderer>(); cube.AddComponent<BoxCollider>();
            return cube;
        }
        internal override void Dispose()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Dispose();
            transform.SetParent(null, false);
            foreach (Component component in components.ToArray()) component.Dispose();
            Host.objects.Remove(this); base.Dispose();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        internal virtual void Added() { }
        internal override void Dispose() { gameObject.components.Remove(this); base.Dispose(); }
    }

    /// <summary>
    /// Local values are relative to the parent; the world values are worked out through it, so a
    /// child moves, turns and scales with its parent.
    /// </summary>
    public sealed class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        internal Affine Matrix => parent == null ? Local : parent.Matrix * Local;
        Affine Local => Affine.TRS(localPosition, localRotation, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.Matrix.Point(localPosition);
            set => localPosition = parent == null ? value : parent.Matrix.Inverse().Point(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 keptPosition = position; Quaternion keptRotation = rotation;
            parent?.children.Remove(this); parent = newParent; newParent?.children.Add(this);
            // Only the world position and rotation are restored; Unity's SetParent with
            // worldPositionStays also adjusts the local scale to keep the world scale.
            if (worldPositionStays) { position = keptPosition; rotation = keptRotation; }
        }
        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position, Vector3.up);
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        /// <summary>
        /// This returns nothing, while Unity's StartCoroutine returns a Coroutine handle that can
        /// be yielded on or passed to StopCoroutine.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Host.Run(this, routine);
        internal override void Added() { Host.behaviours.Add(this); Host.Send(this, "Awake"); }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
