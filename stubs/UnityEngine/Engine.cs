/*
 * Stand-in for the Unity engine's player loop. It is not part of Unity's API: it is the host's
 * handle on the scene. Step advances one frame by a given delta time, running the lifecycle
 * messages in Unity's order (Awake and OnEnable on activation; Start before the first update;
 * FixedUpdate, Update, coroutines, LateUpdate, end-of-frame coroutines, then the destroys). The
 * game stand-in hooks its own per-frame work in through BeforeUpdate and FrameEnded. Reset clears
 * the scene. A message is found by name on the most derived class that declares it, whatever its
 * access, and an exception in one is logged and the frame goes on, as in Unity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<Object> s_pendingDestroys = new List<Object>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> s_messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        private static int s_frame;
        private static bool s_inFrame;
        private static bool s_inEndOfFrame;

        /// <summary>
        /// Runs each frame after FixedUpdate and before the behaviours' Update.
        /// </summary>
        public static event Action BeforeUpdate;

        /// <summary>
        /// Runs each frame after the end-of-frame coroutines, before the destroys.
        /// </summary>
        public static event Action FrameEnded;

        public static void Step(float deltaTime)
        {
            s_frame++;
            s_inFrame = true;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!mb.m_started && IsRunning(mb))
                {
                    mb.m_started = true;
                    Send(mb, "Start");
                }
            }
            // FixedUpdate runs exactly once per Step, whatever deltaTime is. Unity runs it zero or
            // more times per frame on its fixed timestep, so code that counts FixedUpdate calls
            // against elapsed time sees other numbers here.
            SendToAll("FixedUpdate");
            Invoke(BeforeUpdate);
            SendToAll("Update");
            RunCoroutines(false);
            SendToAll("LateUpdate");
            s_inEndOfFrame = true;
            RunCoroutines(true);
            s_inEndOfFrame = false;
            Invoke(FrameEnded);
            while (s_pendingDestroys.Count > 0)
            {
                Object obj = s_pendingDestroys[0];
                s_pendingDestroys.RemoveAt(0);
                DestroyNow(obj);
            }
            s_inFrame = false;
        }

        /// <summary>
        /// Destroys every object (sending OnDisable and OnDestroy) and starts the clock again.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                if (go.transform.parent == null) DestroyNow(go);
            }
            s_objects.Clear();
            s_coroutines.Clear();
            s_pendingDestroys.Clear();
            s_frame = 0;
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        internal static IEnumerable<GameObject> Objects()
        {
            return s_objects.ToArray();
        }

        internal static void Register(GameObject go)
        {
            s_objects.Add(go);
        }

        internal static void ComponentAdded(Component c)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null && c.gameObject.activeInHierarchy)
            {
                Activate(mb);
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            MonoBehaviour mb = b as MonoBehaviour;
            if (mb == null || !mb.m_awoken || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled && !mb.m_onEnableSent)
            {
                mb.m_onEnableSent = true;
                Send(mb, "OnEnable");
            }
            else if (!mb.enabled && mb.m_onEnableSent)
            {
                mb.m_onEnableSent = false;
                Send(mb, "OnDisable");
            }
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            if (go.activeInHierarchy != wasActive) ActivationChanged(go.transform, !wasActive);
        }

        private static void ActivationChanged(Transform t, bool active)
        {
            foreach (Component c in t.gameObject.m_components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null) continue;
                if (active)
                {
                    Activate(mb);
                }
                else if (mb.m_onEnableSent)
                {
                    mb.m_onEnableSent = false;
                    Send(mb, "OnDisable");
                }
            }
            foreach (Transform child in t.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf) ActivationChanged(child, active);
            }
        }

        private static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                Send(mb, "Awake");
            }
            if (mb.enabled && !mb.m_onEnableSent && mb.gameObject.activeInHierarchy)
            {
                mb.m_onEnableSent = true;
                Send(mb, "OnEnable");
            }
        }

        private static bool IsRunning(MonoBehaviour mb)
        {
            return !mb.m_destroyed && mb.enabled && mb.m_awoken && mb.gameObject.activeInHierarchy;
        }

        private static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in s_objects)
            {
                foreach (Component c in go.m_components)
                {
                    if (c is MonoBehaviour mb) list.Add(mb);
                }
            }
            return list;
        }

        private static void SendToAll(string message)
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.m_started && IsRunning(mb)) Send(mb, message);
            }
        }

        private static void Send(MonoBehaviour mb, string message)
        {
            MethodInfo method = FindMessage(mb.GetType(), message);
            if (method == null) return;
            try
            {
                // The return value is discarded. A message declared as an IEnumerator, such as a
                // coroutine Start, never runs its body here, while Unity starts it as a coroutine.
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            KeyValuePair<Type, string> key = new KeyValuePair<Type, string>(type, message);
            MethodInfo found;
            if (s_messages.TryGetValue(key, out found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_messages[key] = found;
            return found;
        }

        private static void Invoke(Action hook)
        {
            if (hook == null) return;
            try
            {
                hook();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        // ---------------------------------------------------------------------------------------
        // Coroutines
        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// The routine runs at once up to its first yield, as in Unity.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { m_owner = owner, m_routine = routine };
            if (Advance(co)) s_coroutines.Add(co);
            return co;
        }

        private static bool Advance(Coroutine co)
        {
            bool more;
            try
            {
                more = co.m_routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
            if (!more) return false;
            co.m_wait = co.m_routine.Current;
            co.m_resumeFrame = s_frame + 1;
            // A yielded value other than WaitForSeconds or WaitForEndOfFrame, including another
            // Coroutine, only waits until the next frame here. Unity waits for a yielded coroutine
            // to finish.
            if (co.m_wait is WaitForSeconds wait)
            {
                co.m_resumeTime = Time.time + wait.m_Seconds;
            }
            else if (co.m_wait is WaitForEndOfFrame && s_inFrame && !s_inEndOfFrame)
            {
                // Yielded inside a frame: it resumes at the end of this same frame.
                co.m_resumeFrame = s_frame;
            }
            return true;
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy)
                {
                    s_coroutines.Remove(co);
                    continue;
                }
                if ((co.m_wait is WaitForEndOfFrame) != endOfFrame || s_frame < co.m_resumeFrame) continue;
                if (co.m_wait is WaitForSeconds && Time.time < co.m_resumeTime) continue;
                if (!Advance(co)) s_coroutines.Remove(co);
            }
        }

        // ---------------------------------------------------------------------------------------
        // Destroy and Instantiate
        // ---------------------------------------------------------------------------------------

        internal static void QueueDestroy(Object obj)
        {
            if (obj != null && !s_pendingDestroys.Contains(obj)) s_pendingDestroys.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            GameObject go = obj as GameObject;
            Component comp = obj as Component;
            if (go != null)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) DestroyComponent(c);
                if (go.transform.parent != null) go.transform.parent.m_children.Remove(go.transform);
                s_objects.Remove(go);
            }
            else if (comp != null && !(comp is Transform))
            {
                DestroyComponent(comp);
                comp.gameObject.m_components.Remove(comp);
                return;
            }
            obj.m_destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null)
            {
                if (mb.m_onEnableSent)
                {
                    mb.m_onEnableSent = false;
                    Send(mb, "OnDisable");
                }
                if (mb.m_awoken) Send(mb, "OnDestroy");
            }
            c.m_destroyed = true;
        }

        /// <summary>
        /// Copies the hierarchy with fresh components (their field initialisers run), copies their
        /// public and [SerializeField] fields, points references into the original hierarchy at the
        /// copies, and then activates the copy as the original was.
        /// </summary>
        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(original.transform, null, map);
            root.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component) CopyFields((Component)pair.Key, (Component)pair.Value, map);
            }
            root.transform.SetPositionAndRotation(position, rotation);
            root.SetActive(original.activeSelf);
            return root;
        }

        private static GameObject CloneTree(Transform source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.gameObject.name);
            copy.m_activeSelf = parent != null && source.gameObject.activeSelf;
            copy.layer = source.gameObject.layer;
            if (source.GetType() != typeof(Transform)) copy.AddComponent(source.GetType());
            if (parent != null) copy.transform.SetParent(parent, false);
            map[source.gameObject] = copy;
            map[source] = copy.transform;
            foreach (Component c in source.gameObject.m_components)
            {
                if (!(c is Transform)) map[c] = copy.AddComponent(c.GetType());
            }
            foreach (Transform child in source.m_children) CloneTree(child, copy.transform, map);
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false))) continue;
                    object value = f.GetValue(from);
                    Object unityObject = value as Object;
                    Object mapped;
                    if (unityObject != null && map.TryGetValue(unityObject, out mapped)) value = mapped;
                    // The value is assigned as it is, so a list, an array or a plain class
                    // instance ends up shared by the original and the copy. Unity's Instantiate
                    // gives the copy its own serialized lists, arrays and serializable objects.
                    f.SetValue(to, value);
                }
            }
        }
    }
}
