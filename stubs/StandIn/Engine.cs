/*
 * Stand-in for the Unity engine's player loop, which a game runs and a plugin never sees. Each
 * frame: input, received network messages, Start and Update, coroutines, LateUpdate, then the
 * objects destroyed this frame go (OnDestroy; their coroutines stop). Also copies hierarchies for
 * Instantiate and prints the lines that the other stand-ins report (sounds, camera shakes, noises).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static int frame;

        /// <summary>Where every line goes: the log of the plugin, the engine and the game.</summary>
        public static Action<string> Log = Console.WriteLine;

        /// <summary>The live game objects of the scene, roots and children alike.</summary>
        public static IEnumerable<GameObject> LiveObjects => objects.Where(o => o.InScene).ToList();

        /// <summary>Makes a prefab: kept out of the scene, it only serves as the original of clones.</summary>
        public static GameObject MarkAsset(GameObject go)
        {
            go.isAsset = true;
            return go;
        }

        public static void Frame(float dt)
        {
            frame++;
            Time.deltaTime = dt;
            Time.time += dt;
            Keyboard.current?.BeginFrame();
            NetworkManager.Singleton?.Poll();

            var live = behaviours.Where(Runs).ToList();
            foreach (var b in live.Where(b => !b.started))
            {
                b.started = true;
                Send(b, "Start");
            }
            foreach (var b in live.Where(Runs)) Send(b, "Update");
            foreach (var b in behaviours.Where(b => b.awoken && !b.destroyed && b.gameObject.activeInHierarchy).ToList())
                foreach (var c in b.routines.ToList())
                    if (!c.done && c.steppedFrame < frame && Time.time >= c.resumeAt && !b.destroyed) Step(c);
            foreach (var b in live.Where(Runs)) Send(b, "LateUpdate");

            Keyboard.current?.EndFrame();
            DestroyPending();
        }

        static bool Runs(MonoBehaviour b) => b.awoken && !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Runs a coroutine up to its next yield. A yielded iterator runs nested at once.</summary>
        internal static void Step(Coroutine c)
        {
            c.steppedFrame = frame;
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    LogException(e);
                    c.done = true;
                    return;
                }
                if (!more) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        c.resumeAt = Time.time + w.seconds;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    // Any value that is neither WaitForSeconds nor an IEnumerator, null included,
                    // resumes the coroutine on the next frame. Unity instead waits for a yielded
                    // Coroutine to finish, and waits for WaitForEndOfFrame until the frame's end.
                    default:
                        c.resumeAt = 0f;
                        return;
                }
            }
            c.done = true;
        }

        internal static void Added(Component c)
        {
            if (c is Collider col) colliders.Add(col);
            if (c is MonoBehaviour mb)
            {
                behaviours.Add(mb);
                if (c.gameObject.InScene && c.gameObject.activeInHierarchy) Wake(mb);
            }
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            // Only Awake is sent on waking. Unity also sends OnEnable to an enabled behaviour
            // right after Awake, and OnDisable before OnDestroy, and neither message is sent
            // anywhere in this loop.
            Send(mb, "Awake");
        }

        internal static void WakeTree(GameObject go)
        {
            if (!go.InScene || !go.activeInHierarchy) return;
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList()) Wake(mb);
            foreach (var child in go.transform.children.ToList()) WakeTree(child.gameObject);
        }

        static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Message(b.GetType(), message);
            if (m == null) return;
            // The return value is dropped. An IEnumerator Start (or any other message written as
            // an iterator) therefore never runs its body here, while Unity starts it as a
            // coroutine.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException); }
        }

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var found)) return found;
            MethodInfo m = null;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }

        static void LogException(Exception e) => Log($"[Error  : Unity Log] {e}");

        internal static void ScheduleDestroy(Object obj)
        {
            if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        static void DestroyPending()
        {
            var now = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (var obj in now) DestroyNow(obj);
        }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                    foreach (var c in go.components.ToList()) DestroyComponent(c);
                    go.transform.parent?.children.Remove(go.transform);
                    objects.Remove(go);
                    go.destroyed = true;
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken) Send(mb, "OnDestroy");
                mb.StopAllCoroutines();
                behaviours.Remove(mb);
            }
            if (c is Collider col) colliders.Remove(col);
            c.destroyed = true;
        }

        /// <summary>Destroys the whole scene at once and restarts the clock, for a new game in the same process.</summary>
        public static void Reset()
        {
            foreach (var go in objects.Where(o => o.transform.parent is null).ToList()) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            colliders.Clear();
            pendingDestroy.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            frame = 0;
        }

        // ------------------------------------------------------------------ Instantiate

        internal static GameObject Clone(GameObject original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            copy.transform.Attach(parent);
            if (place) copy.transform.SetPositionAndRotation(position, rotation);
            foreach (var c in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList()) Added(c);
            WakeTree(copy);
            return copy;
        }

        static GameObject CopyTree(GameObject from, Dictionary<Object, Object> map)
        {
            var to = new GameObject(from.name) { layer = from.layer };
            if (!from.activeSelf) to.SetActive(false);
            map[from] = to;
            map[from.transform] = to.transform;
            to.transform.localPosition = from.transform.localPosition;
            to.transform.localRotation = from.transform.localRotation;
            to.transform.localScale = from.transform.localScale;
            foreach (var c in from.components.Skip(1).Where(c => !c.destroyed))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n._go = to;
                to.components.Add(n);
                map[c] = n;
            }
            foreach (var child in from.transform.children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.Attach(to.transform);
            }
            return to;
        }

        /// <summary>Copies what Unity serializes (public fields and [SerializeField] ones), pointing
        /// references into the copied hierarchy at the copies.</summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    bool serialized = (f.IsPublic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute))) || f.IsDefined(typeof(SerializeField));
                    if (serialized) f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()):
                    var array = (Array)a.Clone();
                    for (int i = 0; i < array.Length; i++) array.SetValue(Remap(array.GetValue(i), map), i);
                    return array;
                case IList list when value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    var copyList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copyList.Add(Remap(item, map));
                    return copyList;
                default:
                    // Every other value is copied by reference, so the clone shares lists of plain
                    // values, serializable class instances and delegates with the original.
                    // Unity's Instantiate gives the clone its own copies of serialized values and
                    // does not copy field types it cannot serialize, such as dictionaries.
                    return value;
            }
        }
    }
}
