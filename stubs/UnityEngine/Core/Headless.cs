// Stand-in for the Unity engine (headless): the player loop that Unity runs. Not part of Unity's API: the host
// program calls Frame() once a frame and feeds the input through the methods below; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Headless drives MonoBehaviours through a fixed frame order. Frame advances time and
    /// processes scene loads, sends Start to newly ready behaviours, then runs FixedUpdate and
    /// Update, due invokes, coroutines, LateUpdate, OnGUI, end-of-frame coroutines and, last, due
    /// delayed destroys. Message methods are found by reflection once per type and cached, and void
    /// per-frame ones are called through compiled delegates. Coroutines run as a stack of
    /// enumerators until they yield something to wait on, and each pass skips those that yielded
    /// during it. Reset tears down all objects and shared state for a fresh run.
    /// </summary>
    public static class Headless
    {
        internal sealed class PendingInvoke
        {
            public string Method;
            public float Time;
            public float Repeat;
        }

        sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
        }

        static readonly Dictionary<Type, Messages> messages = new Dictionary<Type, Messages>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<KeyValuePair<Object, float>> pendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Coroutine, int> yieldedAt = new Dictionary<Coroutine, int>();
        static int phase;

        /// <summary>The UI object under the mouse (set by the host), for raycasts and IsPointerOverGameObject.</summary>
        public static GameObject PointerOver;

        public static bool QuitRequested { get; internal set; }
        public static int ExceptionCount { get; private set; }
        public static Exception LastException { get; private set; }
        public static List<string> OpenedUrls { get; } = new List<string>();
        /// <summary>What a web request to each URL gets back (there is no network): filled by the host or a test.</summary>
        public static Dictionary<string, string> WebAnswers { get; } = new Dictionary<string, string>();

        static Messages MessagesOf(Type type)
        {
            if (messages.TryGetValue(type, out Messages m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                FixedUpdate = Find(type, "FixedUpdate"),
                LateUpdate = Find(type, "LateUpdate"),
                OnGUI = Find(type, "OnGUI"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                OnApplicationQuit = Find(type, "OnApplicationQuit")
            };
            messages[type] = m;
            return m;
        }

        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }

        internal static void Report(Exception e)
        {
            if (e is TargetInvocationException tie && tie.InnerException != null) e = tie.InnerException;
            ExceptionCount++;
            LastException = e;
            Debug.LogException(e);
        }

        static void Send(MonoBehaviour mb, MethodInfo method)
        {
            if (method == null) return;
            try
            {
                object result = method.Invoke(mb, null);
                if (result is IEnumerator routine && !mb.destroyed && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        internal static void ComponentAdded(Component c, bool wake = true)
        {
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            if (!wake || !mb.gameObject.activeInHierarchy) return;
            mb.awoken = true;
            Send(mb, MessagesOf(mb.GetType()).Awake);
            if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) Send(mb, MessagesOf(mb.GetType()).OnEnable);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                Messages m = MessagesOf(mb.GetType());
                if (active)
                {
                    if (!mb.awoken)
                    {
                        mb.awoken = true;
                        Send(mb, m.Awake);
                    }
                    if (mb.enabled && !mb.destroyed) Send(mb, m.OnEnable);
                }
                else
                {
                    if (mb.awoken && mb.enabled) Send(mb, m.OnDisable);
                    mb.StopAllCoroutines();
                }
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf && !child.gameObject.destroyed) HierarchyActiveChanged(child.gameObject, active);
            }
        }

        internal static void BehaviourEnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (!mb.awoken || !mb.gameObject.activeInHierarchy) return;
            Messages m = MessagesOf(mb.GetType());
            Send(mb, enabled ? m.OnEnable : m.OnDisable);
        }

        internal static void BehaviourDestroyed(MonoBehaviour mb)
        {
            Messages m = MessagesOf(mb.GetType());
            if (mb.awoken && mb.enabled && mb.gameObject.activeInHierarchy) Send(mb, m.OnDisable);
            mb.StopAllCoroutines();
            mb.invokes.Clear();
            if (mb.awoken) Send(mb, m.OnDestroy);
            behaviours.Remove(mb);
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat)
        {
            mb.invokes.Add(new PendingInvoke { Method = method, Time = Time.time + time, Repeat = repeat });
        }

        internal static void StartRoutine(Coroutine co)
        {
            routines.Add(co);
            Step(co);
        }

        static void Step(Coroutine co)
        {
            co.Waiting = null;
            while (!co.Done)
            {
                if (co.Stack.Count == 0)
                {
                    co.Done = true;
                    break;
                }
                IEnumerator top = co.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Report(e);
                    co.Stop();
                    break;
                }
                if (co.Done) break;
                if (!moved)
                {
                    co.Stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction))
                {
                    co.Stack.Push(nested);
                    continue;
                }
                co.Waiting = y ?? (object)Time.frameCount;
                if (y is WaitForSeconds ws) co.WaitUntilTime = Time.time + ws.Seconds;
                yieldedAt[co] = phase;
                return;
            }
            routines.Remove(co);
            yieldedAt.Remove(co);
            co.Owner.coroutines.Remove(co);
        }

        static bool Ready(Coroutine co, bool endOfFrame, int phaseStart)
        {
            object w = co.Waiting;
            if (yieldedAt.TryGetValue(co, out int at) && at >= phaseStart) return false;
            if (w is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            switch (w)
            {
                case WaitForSeconds _:
                    return Time.time >= co.WaitUntilTime;
                case Coroutine other:
                    return other.Done;
                case AsyncOperation op:
                    return op.isDone;
                case CustomYieldInstruction custom:
                    return !custom.keepWaiting;
                default:
                    return true;
            }
        }

        static void RunRoutines(bool endOfFrame)
        {
            int phaseStart = ++phase;
            foreach (Coroutine co in routines.ToArray())
            {
                if (co.Done || co.Owner.destroyed) continue;
                if (Ready(co, endOfFrame, phaseStart)) Step(co);
            }
            routines.RemoveAll(c => c.Done);
        }

        static readonly Dictionary<MethodInfo, Action<MonoBehaviour>> callers = new Dictionary<MethodInfo, Action<MonoBehaviour>>();

        // The per-frame messages are called through a compiled delegate rather than reflection.
        static Action<MonoBehaviour> CallerOf(MethodInfo method)
        {
            if (callers.TryGetValue(method, out Action<MonoBehaviour> call)) return call;
            var target = System.Linq.Expressions.Expression.Parameter(typeof(MonoBehaviour));
            var body = System.Linq.Expressions.Expression.Call(System.Linq.Expressions.Expression.Convert(target, method.DeclaringType), method);
            call = System.Linq.Expressions.Expression.Lambda<Action<MonoBehaviour>>(body, target).Compile();
            callers[method] = call;
            return call;
        }

        static void ForEach(Func<Messages, MethodInfo> pick, bool startedOnly)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.destroyed || !mb.enabled || !mb.awoken || (startedOnly && !mb.started) || !mb.gameObject.activeInHierarchy) continue;
                MethodInfo method = pick(MessagesOf(mb.GetType()));
                if (method == null) continue;
                if (method.ReturnType != typeof(void))
                {
                    Send(mb, method);
                    continue;
                }
                try
                {
                    CallerOf(method)(mb);
                }
                catch (Exception e)
                {
                    Report(e);
                }
            }
        }

        static void RunInvokes()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.invokes.Count == 0 || mb.destroyed) continue;
                foreach (PendingInvoke inv in mb.invokes.ToArray())
                {
                    if (inv.Time > Time.time) continue;
                    if (inv.Repeat > 0f) inv.Time += inv.Repeat;
                    else mb.invokes.Remove(inv);
                    MethodInfo mi = mb.GetType().GetMethod(inv.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (mi == null) Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + inv.Method + " couldn't be called.");
                    else Send(mb, mi);
                }
            }
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void Frame()
        {
            Time.Advance();
            SceneManagement.SceneManager.ProcessLoads();
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.started || mb.destroyed || !mb.awoken || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                mb.started = true;
                Send(mb, MessagesOf(mb.GetType()).Start);
            }
            // FixedUpdate runs exactly once per frame here, where Unity runs it zero or more times
            // per frame on a fixed timestep.
            ForEach(m => m.FixedUpdate, true);
            ForEach(m => m.Update, true);
            RunInvokes();
            RunRoutines(false);
            ForEach(m => m.LateUpdate, true);
            // OnGUI is called once per frame here, where Unity may call it several times a frame,
            // once per GUI event.
            ForEach(m => m.OnGUI, true);
            RunRoutines(true);
            foreach (var pending in pendingDestroy.ToArray())
            {
                if (pending.Value > Time.time) continue;
                pendingDestroy.Remove(pending);
                Object.DestroyImmediate(pending.Key);
            }
            Input.EndFrame();
        }

        /// <summary>Sends OnApplicationQuit to every live behaviour, as Unity does when the player quits.</summary>
        public static void Quit()
        {
            ForEach(m => m.OnApplicationQuit, false);
        }

        /// <summary>Destroys every object and resets time, input and scenes: a fresh player.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.live.ToArray()) Object.DestroyImmediate(go);
            behaviours.Clear();
            routines.Clear();
            yieldedAt.Clear();
            pendingDestroy.Clear();
            PointerOver = null;
            QuitRequested = false;
            ExceptionCount = 0;
            LastException = null;
            OpenedUrls.Clear();
            WebAnswers.Clear();
            Time.ResetClock();
            Random.InitState(0);
            Input.ResetState();
            Resources.ClearCache();
            Application.ForgetDataFolder();
            SceneManagement.SceneManager.ResetScenes();
        }

        public static void SetKey(KeyCode key, bool pressed) { Input.SetKey(key, pressed); }

        public static void SetMouseButton(int button, bool pressed) { Input.SetKey(KeyCode.Mouse0 + button, pressed); }

        /// <summary>Shows or hides the release of mouse button B to Input, as Unity shows it while its event system sends the click.</summary>
        public static void SetMouseButtonUp(int button, bool released) { Input.SetKeyUp(KeyCode.Mouse0 + button, released); }

        public static void SetMousePosition(Vector2 position) { Input.mousePosition = new Vector3(position.x, position.y, 0f); }

        public static void SetScroll(Vector2 delta) { Input.mouseScrollDelta = delta; }

        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool engineType = to.GetType().Assembly == typeof(Object).Assembly;
            for (Type t = to.GetType(); t != null && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) break;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!engineType && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    // UnityEvent fields are skipped, so a clone keeps the event its constructor
                    // gave it, whereas Unity's Instantiate copies the persistent listeners set in
                    // the inspector.
                    if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    object value = f.GetValue(from);
                    if (!engineType && !Serializable(f.FieldType)) continue;
                    f.SetValue(to, CopyValue(value, map));
                }
            }
            if (to is Behaviour b && from is Behaviour fb) b.SetEnabledQuietly(fb.enabled);
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return true;
            return t.IsSerializable && !t.IsGenericType && !typeof(IDictionary).IsAssignableFrom(t);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(arr.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, map));
                    return copy;
                // Other values, including instances of serializable classes, are handed over by
                // reference, so the clone and its source share them; Unity serializes such fields
                // by value and gives the clone its own copy.
                default:
                    return value;
            }
        }
    }
}
