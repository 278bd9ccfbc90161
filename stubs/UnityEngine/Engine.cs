// Stand-in for Unity's UnityEngine API: plain C#, no rendering or physics; written for this project's callers.
// Engine is the host's entry (not a Unity API): it runs the frame loop and the script messages. Also Time, Debug
// and the attributes the scripts carry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Unity's player loop, driven by the host. Script messages are found by name and called by reflection.</summary>
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> _methods = new Dictionary<(Type, string, Type), MethodInfo>();
        private static readonly Dictionary<Type, List<FieldInfo>> _fields = new Dictionary<Type, List<FieldInfo>>();
        private static readonly object[] _no_args = new object[0];

        /// <summary>A prefab root: it and what is parented under it get no messages; Instantiate makes live copies.</summary>
        public static GameObject CreatePrefab(string name)
        {
            GameObject go = new GameObject(name);
            go._asset = true;
            return go;
        }

        /// <summary>One frame: sets Time, calls Start once on each newly seen enabled script, then Update.</summary>
        public static void Frame(float delta_time)
        {
            Time.deltaTime = delta_time;
            Time.frameCount++;
            _objects.RemoveAll(go => go._destroyed);
            List<MonoBehaviour> scripts = new List<MonoBehaviour>();
            foreach (GameObject go in _objects)
            {
                if (go.IsAsset || !go.activeInHierarchy) continue;
                foreach (Component c in go._components)
                {
                    if (c is MonoBehaviour m) scripts.Add(m);
                }
            }
            foreach (MonoBehaviour m in scripts)
            {
                if (!m._started && Runs(m))
                {
                    Awake(m);
                    m._started = true;
                    Message(m, "Start", null);
                }
            }
            foreach (MonoBehaviour m in scripts)
            {
                if (m._started && Runs(m)) Message(m, "Update", null);
            }
        }

        private static bool Runs(MonoBehaviour m) => !m._destroyed && m.enabled && m._game_object.activeInHierarchy;

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour m && !m._awoken && !m._destroyed)
            {
                m._awoken = true;
                Message(m, "Awake", null);
            }
        }

        /// <summary>Awake on every component not yet awoken of the active, non-prefab objects from go down.</summary>
        internal static void AwakeHierarchy(GameObject go)
        {
            if (go.IsAsset || !go.activeInHierarchy) return;
            foreach (Component c in go._components.ToArray()) Awake(c);
            foreach (Transform child in go._transform._children.ToArray()) AwakeHierarchy(child.gameObject);
        }

        /// <summary>Calls name on target: a one-parameter overload that takes value first, else a parameterless one.</summary>
        internal static void Message(Component target, string name, object value)
        {
            Type type = target.GetType();
            MethodInfo method = FindMethod(type, name, value?.GetType());
            if (method == null) return;
            try
            {
                method.Invoke(target, method.GetParameters().Length == 0 ? _no_args : new object[] { value });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>With arg_type null (no value), a parameterless overload wins; else one taking arg_type.</summary>
        private static MethodInfo FindMethod(Type type, string name, Type arg_type)
        {
            if (_methods.TryGetValue((type, name, arg_type), out MethodInfo found)) return found;
            MethodInfo one = null;
            MethodInfo none = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && one == null && none == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] p = m.GetParameters();
                    Type p_type = p.Length == 1 ? p[0].ParameterType : null;
                    if (p_type != null && (arg_type == null ? !p_type.IsValueType : p_type.IsAssignableFrom(arg_type))) one = m;
                    else if (p.Length == 0) none = m;
                }
            }
            found = arg_type == null ? none ?? one : one ?? none;
            _methods[(type, name, arg_type)] = found;
            return found;
        }

        /// <summary>
        /// Unity's Object.Destroy waits until after the current Update loop before it destroys
        /// anything. Here the object is detached, sent OnDestroy and marked destroyed at once, so
        /// it compares equal to null straight away.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            if (obj is GameObject go)
            {
                go._transform._parent?._children.Remove(go._transform);
                go._transform._parent = null;
                MarkDestroyed(go);
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
            }
            else if (obj is Component c)
            {
                c._game_object?._components.Remove(c);
                if (c is MonoBehaviour m && m._awoken) Message(m, "OnDestroy", null);
                c._destroyed = true;
            }
            else
            {
                obj._destroyed = true;
            }
        }

        private static void MarkDestroyed(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
            {
                if (c is MonoBehaviour m && m._awoken && !m._destroyed) Message(m, "OnDestroy", null);
                c._destroyed = true;
            }
            go._destroyed = true;
            foreach (Transform child in go._transform._children.ToArray()) MarkDestroyed(child.gameObject);
        }

        /// <summary>
        /// Copies a GameObject (or a component's GameObject) with its children and components. Public
        /// fields are copied as Unity serializes them (arrays and lists copied); references to
        /// objects inside the copied hierarchy point at the copies. Then Awake runs on the copy.
        /// </summary>
        internal static Object Instantiate(Object original)
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;

            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<Component> sources = new List<Component>();
            GameObject clone = CloneTree(source, map, sources);
            foreach (Component c in sources)
            {
                object copy = map[c];
                foreach (FieldInfo f in CopiedFields(c.GetType())) f.SetValue(copy, Remap(f.GetValue(c), map));
            }

            clone.name = source.name + "(Clone)";
            clone._transform._local_position = source._transform.position;
            clone._transform._local_rotation = source._transform.rotation;
            AwakeHierarchy(clone);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<Component> sources)
        {
            GameObject clone = new GameObject(source.name);
            clone._active_self = source._active_self;
            map[source] = clone;
            map[source._transform] = clone._transform;
            clone._transform._local_position = source._transform._local_position;
            clone._transform._local_rotation = source._transform._local_rotation;
            clone._transform._local_scale = source._transform._local_scale;
            foreach (Component c in source._components)
            {
                if (c is Transform) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._game_object = clone;
                clone._components.Add(copy);
                map[c] = copy;
                sources.Add(c);
            }
            foreach (Transform child in source._transform._children)
            {
                Transform copy = CloneTree(child.gameObject, map, sources)._transform;
                copy._parent = clone._transform;
                clone._transform._children.Add(copy);
            }
            return clone;
        }

        private static List<FieldInfo> CopiedFields(Type type)
        {
            if (_fields.TryGetValue(type, out List<FieldInfo> list)) return list;
            list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                bool stand_in = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    // Non-public fields of script types are never copied, so a private field
                    // marked with Unity's SerializeField keeps its default in the clone, where
                    // Unity would copy its value.
                    if (!stand_in && (f.IsInitOnly || !f.IsPublic)) continue;
                    list.Add(f);
                }
            }
            _fields[type] = list;
            return list;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array array && array.Rank == 1)
            {
                Array copy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; ++i) copy.SetValue(Remap(copy.GetValue(i), map), i);
                }
                return copy;
            }
            Type type = value?.GetType();
            if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) copy.Add(Remap(item, map));
                return copy;
            }
            // Any other reference, such as an instance of a Serializable class, ends up shared by
            // the original and the copy. Unity serializes such a class by value, so each of its
            // clones gets its own instance.
            return value;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(Format(message));
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + Format(message));
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);

        private static string Format(object message) => message?.ToString() ?? "Null";
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }
}
