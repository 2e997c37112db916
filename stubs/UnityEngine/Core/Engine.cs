// Stand-in for Unity's native engine core (not Unity API): the player loop that calls the components' messages in
// Unity's order and execution order, the scene registry and loading, object registry, destruction and the clock.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.LowLevel;
using Loop = UnityEngine.PlayerLoop;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        const BindingFlags MessageFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<GameObject> assets = new List<GameObject>();
        static readonly List<Component> live = new List<Component>();
        static readonly List<Component> pendingAwake = new List<Component>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<(Object target, float at)> timedDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static readonly MainThreadContext context = new MainThreadContext();
        static int batchDepth, assetDepth;
        static float fixedAccumulator;

        internal static int buildingScene;
        internal static event Action shutdown;
        public static bool isRunning { get; private set; }
        public static bool quitRequested { get; internal set; }

        /// <summary>Starts the engine as Unity's player does: [RuntimeInitializeOnLoadMethod] statics, then the first scene of the build list.</summary>
        public static void Boot()
        {
            if (isRunning) Shutdown();
            isRunning = true;
            quitRequested = false;
            SynchronizationContext.SetSynchronizationContext(context);
            Time.Reset();
            PlayerPrefs.Reload();
            var assemblies = new List<Assembly> { typeof(Engine).Assembly };
            try { assemblies.Add(Assembly.Load("Assembly-CSharp")); } catch (Exception) { }
            var methods = assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(p => p.attribute != null).ToList();
            void RunInitializers(params RuntimeInitializeLoadType[] when)
            {
                foreach (var p in methods.Where(p => when.Contains(p.attribute.loadType))) Call(null, p.method);
            }
            // These four kinds run in one pass, in reflection order of types and methods, so a
            // BeforeSceneLoad method can run before a SubsystemRegistration one. Unity runs each
            // load type as its own stage, in this listed order.
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (SceneManager.buildList.Count > 0) SceneManager.LoadNow(SceneManager.buildList[0].name, LoadSceneMode.Single);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Ends the run: every object is destroyed and the scenes unloaded, so that the engine can boot again.</summary>
        public static void Shutdown()
        {
            if (!isRunning) return;
            foreach (Component c in live.ToArray()) SendMessage(c, "OnApplicationQuit");
            foreach (GameObject go in objects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            objects.Clear(); live.Clear(); pendingAwake.Clear(); pendingDestroy.Clear(); timedDestroy.Clear();
            SceneManager.Reset();
            shutdown?.Invoke();
            isRunning = false;
        }

        /// <summary>Runs one frame of the player loop, <paramref name="deltaTime"/> seconds after the last.</summary>
        public static void Frame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            int fixedSteps = 0;
            // At most 8 fixed steps run in a frame, and the time left over stays in the
            // accumulator for later frames. For example, a 1 s frame at a 0.02 s step runs 8 steps
            // and carries 0.84 s. Unity instead clips a frame's time at Time.maximumDeltaTime and
            // drops the rest.
            for (fixedAccumulator += deltaTime * Time.timeScale; fixedAccumulator >= Time.fixedDeltaTime && fixedSteps < 8; fixedAccumulator -= Time.fixedDeltaTime) fixedSteps++;
            foreach (PlayerLoopSystem system in LowLevel.PlayerLoop.GetCurrentPlayerLoop().subSystemList)
            {
                if (system.type == typeof(Loop.FixedUpdate))
                    for (int i = 0; i < fixedSteps; i++) { Time.BeginFixedStep(); Run(system); Time.EndFixedStep(); }
                else Run(system);
            }
        }

        static void Run(PlayerLoopSystem system)
        {
            try { system.updateDelegate?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            if (system.subSystemList != null) foreach (PlayerLoopSystem sub in system.subSystemList) Run(sub);
        }

        internal static PlayerLoopSystem DefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Group(typeof(Loop.TimeUpdate)),
                Group(typeof(Loop.Initialization)),
                Group(typeof(Loop.EarlyUpdate), (typeof(Loop.EarlyUpdate.UpdatePreloading), SceneManager.ProcessLoads),
                    (typeof(Loop.EarlyUpdate.ScriptRunDelayedStartupFrame), RunStarts)),
                Group(typeof(Loop.FixedUpdate), (typeof(Loop.FixedUpdate.ScriptRunBehaviourFixedUpdate), () => RunMessage("FixedUpdate"))),
                Group(typeof(Loop.PreUpdate)),
                Group(typeof(Loop.Update), (typeof(Loop.Update.ScriptRunBehaviourUpdate), () => RunMessage("Update")),
                    (typeof(Loop.Update.ScriptRunDelayedTasks), RunDelayedTasks)),
                Group(typeof(Loop.PreLateUpdate), (typeof(Loop.PreLateUpdate.ScriptRunBehaviourLateUpdate), () => RunMessage("LateUpdate"))),
                Group(typeof(Loop.PostLateUpdate), (typeof(Loop.PostLateUpdate.FinishFrameRendering), ProcessDestroys)),
            }
        };

        static PlayerLoopSystem Group(Type type, params (Type type, Action run)[] systems) => new PlayerLoopSystem
        {
            type = type,
            subSystemList = systems.Select(s => new PlayerLoopSystem { type = s.type, updateDelegate = new PlayerLoopSystem.UpdateFunction(s.run) }).ToArray(),
        };

        // Start: in the frame's early update for what was loaded or made before it, else before a component's first message.
        static void RunStarts()
        {
            foreach (Component c in live.ToArray())
                if (!c.started && c.awoken && Active(c)) { c.started = true; SendMessage(c, "Start"); }
        }

        static void RunMessage(string message)
        {
            RunStarts();
            Component[] snapshot = live.ToArray();
            foreach (Component c in snapshot)
                if (c.started && Active(c)) SendMessage(c, message);
        }

        static bool Active(Component c) => !c.destroyed && c.enabledForMessages && c.gameObjectField.activeInHierarchy;

        static void RunDelayedTasks()
        {
            context.Drain();
            foreach (var entry in timedDestroy.Where(e => e.at <= Time.time).ToArray())
            {
                timedDestroy.Remove(entry);
                Destroy(entry.target, 0f);
            }
        }

        static void ProcessDestroys()
        {
            Object[] targets = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (Object o in targets) DestroyNow(o);
        }

        // --- objects and components ---------------------------------------------------------------

        internal static object New(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        }

        /// <summary>Builds objects as assets (prefabs, Resources): they belong to no scene and get no messages.</summary>
        public static T Asset<T>(Func<T> build)
        {
            assetDepth++;
            try { return build(); }
            finally { assetDepth--; }
        }

        internal static void Register(GameObject go)
        {
            if (assetDepth > 0) { assets.Add(go); return; }
            go.sceneHandle = buildingScene != 0 ? buildingScene : SceneManager.activeHandle;
            objects.Add(go);
        }

        static bool IsAsset(GameObject go) => go.sceneHandle == 0;

        internal static void ComponentAdded(Component c)
        {
            if (IsAsset(c.gameObjectField)) return;
            int order = Order(c.GetType());
            int index = live.FindLastIndex(x => Order(x.GetType()) <= order);
            live.Insert(index + 1, c);
            pendingAwake.Add(c);
        }

        /// <summary>Objects made inside a batch (a scene load, an Instantiate) get Awake and OnEnable when it ends, in execution order.</summary>
        public static IDisposable Batch()
        {
            batchDepth++;
            return new BatchScope();
        }

        sealed class BatchScope : IDisposable
        {
            bool disposed;
            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                if (--batchDepth > 0) return;
                Component[] batch = pendingAwake.OrderBy(c => Order(c.GetType())).ToArray();
                pendingAwake.Clear();
                foreach (Component c in batch) Wake(c);
            }
        }

        static void Wake(Component c)
        {
            if (c.destroyed || !c.gameObjectField.activeInHierarchy) return;
            if (!c.awoken) { c.awoken = true; SendMessage(c, "Awake"); }
            if (!c.destroyed && c.enabledForMessages && !c.onEnableCalled && c.gameObjectField.activeInHierarchy) { c.onEnableCalled = true; SendMessage(c, "OnEnable"); }
        }

        static void Sleep(Component c)
        {
            if (!c.onEnableCalled) return;
            c.onEnableCalled = false;
            SendMessage(c, "OnDisable");
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (IsAsset(go)) return;
            Component[] affected = go.Descendants(true).Where(g => g.activeInHierarchy == active).SelectMany(g => g.components)
                .Where(c => live.Contains(c)).OrderBy(c => Order(c.GetType())).ToArray();
            foreach (Component c in affected) if (active) Wake(c); else Sleep(c);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.gameObjectField == null || IsAsset(b.gameObjectField) || batchDepth > 0 && pendingAwake.Contains(b)) return;
            if (b.enabledField) Wake(b); else Sleep(b);
        }

        internal static void MoveToScene(GameObject go, int handle)
        {
            if (IsAsset(go) || handle == 0) return;
            foreach (GameObject g in go.Descendants(true)) g.sceneHandle = handle;
        }

        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A child is handled by moving its whole root. Unity accepts only root GameObjects or
            // components on them here, and for anything else it logs a warning and does nothing.
            if (go != null) MoveToScene(go.transform.root.gameObject, SceneManager.dontDestroyHandle);
        }

        internal static void Destroy(Object target, float delay)
        {
            if (!target) return;
            if (delay > 0f) timedDestroy.Add((target, Time.time + delay));
            else if (!pendingDestroy.Contains(target)) pendingDestroy.Add(target);
        }

        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            switch (target)
            {
                case GameObject go:
                    GameObject[] all = go.Descendants(true).ToArray();
                    Component[] components = all.SelectMany(g => g.components).ToArray();
                    foreach (Component c in components) Sleep(c);
                    foreach (Component c in components) Retire(c);
                    foreach (GameObject g in all) { g.destroyed = true; objects.Remove(g); }
                    go.transform.parent?.children.Remove(go.transform);
                    break;
                // Destroying a Transform destroys its whole GameObject here. Unity refuses to
                // destroy a Transform and logs an error instead.
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    Sleep(c);
                    Retire(c);
                    c.gameObjectField.components.Remove(c);
                    break;
                default:
                    SendMessage(target, "OnDisable");
                    SendMessage(target, "OnDestroy");
                    target.destroyed = true;
                    break;
            }
        }

        static void Retire(Component c)
        {
            if (c.awoken) SendMessage(c, "OnDestroy");
            (c as MonoBehaviour)?.CancelDestroyToken();
            c.destroyed = true;
            live.Remove(c);
            pendingAwake.Remove(c);
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                else foreach (Component c in go.components.ToArray()) if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
            }
        }

        // --- messages ------------------------------------------------------------------------------

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out int order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        /// <summary>Calls the named message on the object if its class declares it, as Unity's SendMessage would.</summary>
        public static void SendMessage(object target, string message, params object[] args)
        {
            MethodInfo method = FindMessage(target.GetType(), message, args.Length);
            // A target without the method is skipped silently, whereas Unity's
            // GameObject.SendMessage logs an error by default
            // (SendMessageOptions.RequireReceiver).
            if (method != null) Call(target, method, args);
        }

        static MethodInfo FindMessage(Type type, string message, int argCount)
        {
            if (messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && found == null && t != typeof(object); t = t.BaseType)
                found = t.GetMethods(MessageFlags).FirstOrDefault(m => m.Name == message && m.GetParameters().Length == argCount && !m.IsAbstract);
            return messages[(type, message)] = found;
        }

        static void Call(object target, MethodInfo method, params object[] args)
        {
            try { method.Invoke(target, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            /// <summary>
            /// Runs the callback at once on the calling thread, even off the main thread. Unity's
            /// context queues a Send from another thread for the main thread and blocks until it
            /// has run.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;

            public void Drain()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--)
                {
                    try { item.callback(item.state); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
