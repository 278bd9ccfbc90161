// Stand-in for Unity's UnityEngine API: plain C#, no rendering or physics; written for this project's callers.
// Object, GameObject, Component, Behaviour, MonoBehaviour and Transform (a real TRS hierarchy).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base of everything the engine owns. A destroyed object compares equal to null and converts to false.
    /// </summary>
    public class Object
    {
        [NonSerialized] internal bool _destroyed;
        private string _name = "";

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public static void Destroy(Object obj) => Engine.Destroy(obj);
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Instantiate(original);

        private static bool IsNull(Object o) => (object)o == null || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool a_null = IsNull(a);
            bool b_null = IsNull(b);
            return a_null || b_null ? a_null && b_null : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal readonly Transform _transform;
        internal bool _active_self = true;
        internal bool _asset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform._game_object = this;
            _components.Add(_transform);
            Engine.Register(this);
        }

        public Transform transform => _transform;
        public bool activeSelf => _active_self;
        public bool activeInHierarchy => _active_self && (_transform._parent is null || _transform._parent.gameObject.activeInHierarchy);

        /// <summary>True for a prefab (see Engine.CreatePrefab, Resources.Register) and everything under it.</summary>
        internal bool IsAsset => _transform.root.gameObject._asset;

        /// <summary>
        /// Only Awake is run here on activation. Unity also sends OnEnable and OnDisable to the
        /// affected scripts when the active state changes.
        /// </summary>
        public void SetActive(bool value)
        {
            _active_self = value;
            if (value) Engine.AwakeHierarchy(this);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T t && !c._destroyed) return t;
            }
            return default;
        }

        /// <summary>This object's and its descendants' components, depth first; inactive objects only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool include_inactive, List<T> found)
        {
            if (!include_inactive && !go.activeInHierarchy) return;
            foreach (Component c in go._components)
            {
                if (c is T t) found.Add(t);
            }
            foreach (Transform child in go._transform._children)
            {
                Collect(child.gameObject, include_inactive, found);
            }
        }

        /// <summary>The first T on this object or the nearest ancestor that has one.</summary>
        public T GetComponentInParent<T>()
        {
            // Inactive ancestors are searched too. Unity's GetComponentInParent without
            // includeInactive returns only components on active GameObjects.
            for (Transform t = _transform; t is not null; t = t._parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a new component; its Awake runs now if this object is active in the scene.</summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return _transform;
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c._game_object = this;
            _components.Add(c);
            if (!IsAsset && activeInHierarchy) Engine.Awake(c);
            return c;
        }

        /// <summary>Calls methodName (public or private, with no parameter or one that takes value) on every MonoBehaviour.</summary>
        public void SendMessage(string methodName, object value)
        {
            // When no script has the method, nothing happens. Unity's default RequireReceiver
            // option logs an error instead.
            foreach (Component c in _components.ToArray())
            {
                if (c is MonoBehaviour && !c._destroyed) Engine.Message(c, methodName, value);
            }
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _game_object;

        public GameObject gameObject => _game_object;
        public Transform transform => _game_object?._transform;

        public override string name
        {
            get => _game_object?.name;
            set
            {
                if (_game_object != null) _game_object.name = value;
            }
        }

        public T GetComponent<T>() => _game_object.GetComponent<T>();
        public T GetComponentInParent<T>() => _game_object.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag. Unity would also send OnEnable or OnDisable to the
        /// script.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Base of the scripts. Engine calls their private Awake, Start, Update and OnDestroy by reflection.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool _awoken;
        [NonSerialized] internal bool _started;
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        [NonSerialized] internal Vector3 _local_position = Vector3.zero;
        [NonSerialized] internal Quaternion _local_rotation = Quaternion.identity;
        [NonSerialized] internal Vector3 _local_scale = Vector3.one;

        public Vector3 localPosition
        {
            get => _local_position;
            set => _local_position = value;
        }

        public Quaternion localRotation
        {
            get => _local_rotation;
            set => _local_rotation = value;
        }

        public Vector3 localScale
        {
            get => _local_scale;
            set => _local_scale = value;
        }

        public Vector3 position
        {
            get => _parent is null ? _local_position : _parent.TransformPoint(_local_position);
            set => _local_position = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _local_rotation : _parent.rotation * _local_rotation;
            set => _local_rotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>World scale along this transform's own axes (exact unless a rotated parent scales non-uniformly).</summary>
        public Vector3 lossyScale
        {
            get
            {
                Quaternion inverse = Quaternion.Inverse(rotation);
                return new Vector3((inverse * TransformVector(Vector3.right)).x,
                                   (inverse * TransformVector(Vector3.up)).y,
                                   (inverse * TransformVector(Vector3.forward)).z);
            }
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent is not null) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException, where Unity throws
        /// a UnityException for a child out of bounds.
        /// </summary>
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>Re-parents; by default the world position, rotation and (as far as possible) scale stay.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent)) return;
            for (Transform t = parent; t is not null; t = t._parent)
            {
                if (ReferenceEquals(t, this)) return;
            }
            Vector3 world_position = position;
            Quaternion world_rotation = rotation;
            Vector3 world_scale = lossyScale;

            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);

            if (worldPositionStays)
            {
                position = world_position;
                rotation = world_rotation;
                if (parent is null)
                {
                    _local_scale = world_scale;
                }
                else
                {
                    // Per local axis: the world extent expressed in the parent's scale.
                    Vector3 p = parent.lossyScale;
                    Vector3 x = Divide(_local_rotation * new Vector3(world_scale.x, 0f, 0f), p);
                    Vector3 y = Divide(_local_rotation * new Vector3(0f, world_scale.y, 0f), p);
                    Vector3 z = Divide(_local_rotation * new Vector3(0f, 0f, world_scale.z), p);
                    Quaternion inverse = Quaternion.Inverse(_local_rotation);
                    _local_scale = new Vector3((inverse * x).x, (inverse * y).y, (inverse * z).z);
                }
            }
            Engine.AwakeHierarchy(gameObject);
        }

        public void LookAt(Transform target) => LookAt(target.position);

        /// <summary>Turns forward (+z) toward the point with no roll (right stays level); no change when it is here.</summary>
        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = (worldPosition - position).normalized;
            if (d == Vector3.zero) return;
            rotation = Quaternion.Euler(-MathF.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg, MathF.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = _local_position + _local_rotation * Vector3.Scale(_local_scale, point);
            return _parent is null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = _parent is null ? point : _parent.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(_local_rotation) * (p - _local_position), _local_scale);
        }

        /// <summary>Rotation and scale, no translation.</summary>
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = _local_rotation * Vector3.Scale(_local_scale, vector);
            return _parent is null ? v : _parent.TransformVector(v);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }
}
