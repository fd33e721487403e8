// Stand-in for Unity (player loop): the frame loop the host steps, messages by name, destroy, instantiate, scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Host controls: the host steps frames, resets the world and loads scenes.</summary>
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<Object> _pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static float _fixedAccumulator;

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            InputHost.BeginFrame();
            RunStarts();
            _fixedAccumulator += deltaTime;
            // Runs as many fixed steps as the accumulated time allows, with no upper limit. Unity
            // caps the time fed to FixedUpdate in one frame by Time.maximumDeltaTime, so one long
            // step here can run far more FixedUpdate calls than Unity would.
            while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.BeginFixed();
                Broadcast("FixedUpdate");
                foreach (Rigidbody body in FindAll<Rigidbody>(false)) body.Integrate(Time.fixedDeltaTime);
                Time.EndFixed();
                RunStarts();
            }
            Broadcast("Update");
            Broadcast("LateUpdate");
            GUIHost.BeginPass();
            // OnGUI is sent once per frame here. Unity calls it several times a frame: at least
            // once for layout, once for repaint, and once more per input event.
            Broadcast("OnGUI");
            GUIHost.EndPass();
            FlushDestroys();
        }

        public static void Reset()
        {
            foreach (GameObject go in _objects.ToArray()) if (go.transform.parent is null) DestroyNow(go);
            _objects.Clear();
            FlushDestroys();
            _fixedAccumulator = 0;
            Time.Reset();
            Physics.gravity = new Vector3(0, -9.81f, 0);
            InputHost.Reset();
            GUIHost.Reset();
            SceneManager.Reset();
        }

        /// <summary>
        /// The name is ignored and the old scene's root objects are destroyed at once, whereas
        /// Unity's SceneManager.LoadScene finishes the load in the next frame.
        /// </summary>
        public static void LoadScene(string name)
        {
            foreach (GameObject go in _objects.ToArray())
                if (go.transform.parent is null && !go._keep) DestroyNow(go);
            SceneManager.Loaded();
        }

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static List<T> FindAll<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (GameObject go in _objects.ToArray())
            {
                if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go._components) if (c is T t && !c._destroyed) found.Add(t);
            }
            return found;
        }

        // Messages are found by name on the component's class and its bases, private ones too.
        // An exception thrown by a message is logged and the loop goes on, as in Unity.
        internal static void Send(object target, string message)
        {
            Type type = target.GetType();
            if (!_methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(type, message)] = method;
            }
            if (method == null) return;
            // The return value is dropped. A Start or other message declared as IEnumerator only
            // creates its enumerator and never runs its body, where Unity would start it as a
            // coroutine.
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static void Broadcast(string message)
        {
            foreach (GameObject go in _objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go._components.ToArray())
                    if (c is MonoBehaviour mb && mb._started && mb._enabled && !mb._destroyed && go.activeInHierarchy) Send(mb, message);
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in FindAll<MonoBehaviour>(false))
                if (!mb._started && mb._enabled && mb._onEnabled && !mb._destroyed) { mb._started = true; Send(mb, "Start"); }
        }

        internal static Component Create(Type type, GameObject go)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(go.transform is RectTransform)) return ToRect(go);
                return go.transform;
            }
            if (type.IsDefined(typeof(RequireRectAttribute), true)) ToRect(go);
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = go;
            return c;
        }

        // UI components live on a RectTransform, which takes the plain Transform's place.
        private static RectTransform ToRect(GameObject go)
        {
            Transform old = go.transform;
            if (old is RectTransform r) return r;
            r = new RectTransform { _gameObject = go, _parent = old._parent, _localPosition = old._localPosition, _localRotation = old._localRotation, _localScale = old._localScale };
            r._children.AddRange(old._children);
            foreach (Transform child in r._children) child._parent = r;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = r;
            go._components[0] = r;
            old._destroyed = true;
            return r;
        }

        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb._destroyed) return;
            if (!mb._awoken) { mb._awoken = true; Send(mb, "Awake"); }
            if (mb._enabled && !mb._onEnabled && !mb._destroyed && mb.gameObject.activeInHierarchy) { mb._onEnabled = true; Send(mb, "OnEnable"); }
        }

        private static void Deactivate(Component c)
        {
            if (c is MonoBehaviour mb && mb._onEnabled) { mb._onEnabled = false; Send(mb, "OnDisable"); }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.gameObject.activeInHierarchy) return;
            if (b._enabled) Activate(b); else Deactivate(b);
        }

        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (now == was) return;
            foreach (GameObject g in Subtree(go))
                foreach (Component c in g._components.ToArray())
                    if (now) { if (g.activeInHierarchy) Activate(c); }
                    else Deactivate(c);
        }

        private static List<GameObject> Subtree(GameObject root)
        {
            var list = new List<GameObject> { root };
            for (int i = 0; i < list.Count; i++)
                foreach (Transform child in list[i].transform._children) list.Add(child.gameObject);
            return list;
        }

        internal static void KeepOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            Transform t = go != null ? go.transform : null;
            while (t != null && t.parent != null) t = t.parent;
            if (t != null) t.gameObject._keep = true;
        }

        internal static void DestroyLater(Object obj)
        {
            if (obj) _pending.Add(obj);
        }

        private static void FlushDestroys()
        {
            Object[] due = _pending.ToArray();
            _pending.Clear();
            foreach (Object obj in due) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                List<GameObject> tree = Subtree(go);
                foreach (GameObject g in tree) foreach (Component c in g._components.ToArray()) Deactivate(c);
                foreach (GameObject g in tree)
                    foreach (Component c in g._components.ToArray())
                    {
                        if (c is MonoBehaviour mb && mb._awoken) Send(mb, "OnDestroy");
                        c._destroyed = true;
                    }
                go.transform._parent?._children.Remove(go.transform);
                foreach (GameObject g in tree) { g._destroyed = true; _objects.Remove(g); }
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c)
            {
                Deactivate(c);
                if (c is MonoBehaviour mb && mb._awoken) Send(mb, "OnDestroy");
                c._destroyed = true;
                c.gameObject._components.Remove(c);
            }
            else obj._destroyed = true;
        }

        internal static Object Clone(Object original, Transform parent)
        {
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = original is Material material ? new Material(material)
                    : (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                copy.NewId();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(source, map);
            var pairs = new List<KeyValuePair<Object, Object>>(map);
            foreach (var pair in pairs)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            root.name = source.name + "(Clone)";
            Transform rt = root.transform, st = source.transform;
            // With a parent the local pose is kept; without one the clone takes the original's world pose.
            if (parent != null) { rt._parent = parent; parent._children.Add(rt); }
            else { rt._localPosition = st.position; rt._localRotation = st.rotation; }
            List<GameObject> tree = Subtree(root);
            _objects.AddRange(tree);
            if (root.activeInHierarchy) ActiveChanged(root, false);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true) { layer = source.layer, hideFlags = source.hideFlags, _activeSelf = source._activeSelf };
            map[source] = go;
            foreach (Component c in source._components)
            {
                if (c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._gameObject = go;
                copy.hideFlags = c.hideFlags;
                if (c is Behaviour b) ((Behaviour)copy)._enabled = b._enabled;
                go._components.Add(copy);
                map[c] = copy;
            }
            var rc = (Transform)go._components[0];
            Transform st = source.transform;
            if (st is RectTransform srt) CopyFields(srt, rc, map);
            rc._localPosition = st._localPosition; rc._localRotation = st._localRotation; rc._localScale = st._localScale;
            foreach (Transform child in st._children)
            {
                Transform ct = CloneTree(child.gameObject, map).transform;
                ct._parent = rc;
                rc._children.Add(ct);
            }
            return go;
        }

        // Stand-in engine components copy all their state; script fields follow Unity's serialization:
        // public or [SerializeField], not [NonSerialized] or readonly.
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    if (engine && (f.IsInitOnly || typeof(Transform).IsAssignableFrom(t) && f.DeclaringType == typeof(Transform))) continue;
                    object value = CopyValue(f.GetValue(from), map, engine);
                    if (value != Skip) f.SetValue(to, value);
                }
            }
        }

        private static object Element(object v, Dictionary<Object, Object> map, bool engine)
        {
            object copy = CopyValue(v, map, engine);
            return copy == Skip ? null : copy;
        }

        // A value Unity would not serialize: the clone keeps what its own constructor gave it.
        private static readonly object Skip = new object();

        private static object CopyValue(object v, Dictionary<Object, Object> map, bool engine)
        {
            switch (v)
            {
                // A null field copies as null. Unity's serializer instead gives a null field of a
                // [Serializable] class a fresh instance in the clone.
                case null: return null;
                case Object u: return map.TryGetValue(u, out Object m) ? m : u;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Element(a.GetValue(i), map, engine), i);
                    return arr;
            }
            Type type = v.GetType();
            if (type.IsValueType) return v;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)v) list.Add(Element(item, map, engine));
                return list;
            }
            if (engine) return v;
            if (!type.IsDefined(typeof(SerializableAttribute), false)) return Skip;
            object copy = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(v, copy, map);
            return copy;
        }
    }

    /// <summary>Marks stand-in UI components that need a RectTransform.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class RequireRectAttribute : Attribute { }

    public static class Time
    {
        private static float _time, _fixedTime, _deltaTime;
        private static bool _inFixed;
        /// <summary>
        /// Read-only 0.02 here. In Unity it defaults to 0.02 but can be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static float deltaTime => _inFixed ? fixedDeltaTime : _deltaTime;
        public static float time => _inFixed ? _fixedTime : _time;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { _deltaTime = dt; _time += dt; frameCount++; }
        internal static void BeginFixed() { _inFixed = true; _fixedTime += fixedDeltaTime; }
        internal static void EndFixed() => _inFixed = false;
        internal static void Reset() { _time = _fixedTime = _deltaTime = 0; frameCount = 0; _inFixed = false; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 instead of reporting the real display or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        /// <summary>
        /// Writes only to standard output, not to the Unity log.
        /// </summary>
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}
