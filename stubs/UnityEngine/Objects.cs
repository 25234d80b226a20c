// A plain stand-in for the Unity engine: objects, components, the transform hierarchy and the
// plain components (rigidbody, colliders, animator). No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>Clones the whole hierarchy of the original, references inside it pointing at the clones, into the active scene</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var clone = ((original as Component)?.gameObject ?? original as GameObject).Clone(map);
            foreach (var pair in map)
            {
                (pair.Value as Component)?.CopyFields((Component)pair.Key, map);
            }
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone._scene = SceneManager.Active;
            clone.Wake();
            return (T)map[original];
        }

        /// <summary>Destroys the game object, its components and children at the end of the frame</summary>
        public static void Destroy(Object obj) => Host.Doomed.Add((GameObject)obj);

        public static void DontDestroyOnLoad(Object target) =>
            ((target as Component)?.gameObject ?? (GameObject)target).transform.Root.gameObject._scene = SceneManager.Persistent;

        public static T FindObjectOfType<T>() where T : Object => Host.Live<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal SceneData _scene;
        private readonly List<Component> _components = new List<Component>();

        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public Scene scene => new Scene(transform.Root.gameObject._scene);
        internal bool IsLive => scene.isLoaded;
        internal IEnumerable<Component> Components => _components;

        /// <summary>Made in the scene that is loading or else the active one; with no scene loaded, an asset</summary>
        public GameObject(string name) : this(name, SceneManager.Building ?? SceneManager.Active) { }

        private GameObject(string name, SceneData scene)
        {
            this.name = name;
            _scene = scene;
            transform = new Transform();
            Attach(transform);
            Host.Objects.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        private Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (!_components.Any(required.Type.IsInstanceOfType))
                    AddComponent(required.Type);
            }
            var component = Attach((Component)Activator.CreateInstance(type, true));
            if (IsLive)
                Host.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() =>
            _components.OfType<T>().Concat(transform.Children.Select(c => c.gameObject.GetComponentInChildren<T>()))
                .FirstOrDefault(c => c != null);

        public bool CompareTag(string tag) => this.tag == tag;

        private Component Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        internal GameObject Clone(Dictionary<Object, Object> map)
        {
            // The clone keeps the original's name, unlike Unity, which appends "(Clone)" to an
            // instantiated object's name.
            var clone = new GameObject(name, null) { tag = tag };
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            map[this] = clone;
            map[transform] = clone.transform;
            foreach (var component in _components.Skip(1))
            {
                map[component] = clone.Attach((Component)Activator.CreateInstance(component.GetType(), true));
            }
            foreach (var child in transform.Children)
            {
                child.gameObject.Clone(map).transform.SetParent(clone.transform, false);
            }
            return clone;
        }

        /// <summary>Sends Awake to the components of this object and its children</summary>
        internal void Wake()
        {
            foreach (var component in _components.ToList())
                Host.Send(component, "Awake");
            foreach (var child in transform.Children.ToList())
                child.gameObject.Wake();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        /// <summary>Copies the serialized fields (public or SerializeField) as Unity's instantiation does</summary>
        internal void CopyFields(Component source, Dictionary<Object, Object> map)
        {
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField)))
                        continue;
                    var value = field.GetValue(source);
                    field.SetValue(this, value is Object obj && map.TryGetValue(obj, out var clone) ? clone : value);
                }
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool _started;

        /// <summary>A disabled behaviour gets no more updates</summary>
        public bool enabled { get; set; } = true;

        public void StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);

        public void StopAllCoroutines() => Host.StopCoroutines(this);
    }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent => _parent;
        internal IEnumerable<Transform> Children => _children;
        internal Transform Root => _parent == null ? this : _parent.Root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }
    }

    /// <summary>Plain body of mass 1: forces and velocity move it each fixed step, no gravity or collisions</summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        internal Vector3 _force;

        public void AddForce(Vector3 force) => _force += force;
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    /// <summary>Axis-aligned box around its position and center</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);

        internal bool Contains(Vector3 point)
        {
            var d = point - (transform.position + center);
            return Math.Abs(d.x) <= size.x / 2f && Math.Abs(d.y) <= size.y / 2f && Math.Abs(d.z) <= size.z / 2f;
        }
    }

    /// <summary>Holds its parameters; nothing is animated</summary>
    public class Animator : Component
    {
        private readonly Dictionary<string, object> _parameters = new Dictionary<string, object>();

        public void SetFloat(string name, float value) => _parameters[name] = value;
        public void SetBool(string name, bool value) => _parameters[name] = value;
        public float GetFloat(string name) => _parameters.TryGetValue(name, out var v) ? (float)v : 0f;
        public bool GetBool(string name) => _parameters.TryGetValue(name, out var v) && (bool)v;
    }
}
