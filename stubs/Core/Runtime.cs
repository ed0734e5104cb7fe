// Stand-in for the engine (Unity runtime): the player loop, Time, Debug, Application, PlayerPrefs, scenes and attributes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The engine's frame loop, driven by the host program: Tick(dt) runs one frame.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<Object> Doomed = new();
        internal static readonly List<Coroutine> Coroutines = new();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        static readonly MainThreadContext Context = new();
        static double _fixedDone;
        public static event Action BeforeUpdate;
        /// <summary>Host helper: true while a scene load or an async void method started on the main thread has not finished.</summary>
        public static bool Pending => Context.Running > 0 || SceneManager.Pending.Count > 0;

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods of the given assemblies and installs the main-thread context.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            // Every marked static method runs here in type order and the attribute's loadType is
            // ignored, while Unity runs each method at its own load stage, such as
            // SubsystemRegistration before BeforeSceneLoad and AfterSceneLoad after the first
            // scene has loaded.
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null) m.Invoke(null, null);
        }

        public static void Tick(float deltaTime)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.realtimeSinceStartupAsDouble += deltaTime;
            // deltaTime is not capped by a maximumDeltaTime here, unlike Unity, so one long Tick
            // runs every FixedUpdate step it owes within that frame.
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.timeAsDouble += Time.deltaTime;
            SceneManager.FinishLoads();
            foreach (var b in Live()) if (!b._started && b.isActiveAndEnabled) { b._started = true; Send(b, "Start"); }
            while (_fixedDone + Time.fixedDeltaTime <= Time.timeAsDouble)
            {
                _fixedDone += Time.fixedDeltaTime;
                Time.fixedTimeAsDouble = _fixedDone;
                Time.inFixed = true;
                foreach (var b in Live()) if (b._started && b.isActiveAndEnabled) Send(b, "FixedUpdate");
                Time.inFixed = false;
            }
            // Input is committed after FixedUpdate and before Update, as the engine's dynamic input update does.
            UnityEngine.InputSystem.InputSystem.Update();
            BeforeUpdate?.Invoke();
            foreach (var b in Live()) if (b._started && b.isActiveAndEnabled) Send(b, "Update");
            Context.Run();
            foreach (var c in Coroutines.ToList()) c.Step();
            Coroutines.RemoveAll(c => c.Done);
            foreach (var b in Live()) if (b._started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            foreach (var o in Doomed.ToList()) o.DestroyNow();
            Doomed.Clear();
            Context.Run();
        }

        static List<MonoBehaviour> Live() =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g._components).OfType<MonoBehaviour>().ToList();

        internal static void Activate(GameObject go)
        {
            foreach (var c in go._components.ToList()) if (c is not Behaviour b || b.enabled) Wake(c);
            foreach (var child in go.transform._children.ToList()) if (child.gameObject._activeSelf) Activate(child.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var child in go.transform._children.ToList()) if (child.gameObject._activeSelf) Deactivate(child.gameObject);
            foreach (var c in go._components.ToList()) if (c is Behaviour b && b.enabled && c._awoken) Send(c, "OnDisable");
        }

        internal static void Wake(Component c)
        {
            if (!c._awoken) { c._awoken = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.enabled && b.gameObject.activeInHierarchy && !c._destroyed) Send(c, "OnEnable");
        }

        internal static void Send(object target, string message)
        {
            var type = target.GetType();
            if (!Methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Continuations of awaits started on the main thread come back to it once per frame.
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new();
            internal int Running;
            public override void OperationStarted() => Interlocked.Increment(ref Running);
            public override void OperationCompleted() => Interlocked.Decrement(ref Running);
            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            internal void Run()
            {
                int n = _queue.Count;
                while (n-- > 0 && _queue.TryDequeue(out var item))
                    try { item.Item1(item.Item2); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public static partial class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get => inFixed ? fixedDeltaTime : _deltaTime; internal set => _deltaTime = value; }
        static float _deltaTime;
        internal static bool inFixed;
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static double timeAsDouble { get => inFixed ? fixedTimeAsDouble : _time; internal set => _time = value; }
        static double _time;
        public static float time => (float)timeAsDouble;
        public static double fixedTimeAsDouble { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static double unscaledTimeAsDouble => realtimeSinceStartupAsDouble;
        public static int frameCount { get; internal set; }
    }

    public static partial class Debug
    {
        /// <summary>Every logged line also goes here, so the host can show it.</summary>
        public static event Action<string> Logged;
        /// <summary>
        /// Lines go to standard error with a prefix for each kind, and every context argument is
        /// ignored, while Unity's console shows no such prefix and keeps the context object so it
        /// can be selected.
        /// </summary>
        static void Write(string kind, object message) { var line = kind + message; Console.Error.WriteLine(line); Logged?.Invoke(line); }
        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warnung: ", message);
        public static void LogWarning(object message, Object context) => Write("Warnung: ", message);
        public static void LogError(object message) => Write("Fehler: ", message);
        public static void LogError(object message, Object context) => Write("Fehler: ", message);
        public static void LogException(Exception e) => Write("Ausnahme: ", e);
        public static void LogException(Exception e, Object context) => Write("Ausnahme: ", e);
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17 }

    public static partial class Application
    {
        static readonly CancellationTokenSource Exit = new();
        /// <summary>Where saved files go: the TLJ_DATA environment variable, else the user's data folder.</summary>
        public static string persistentDataPath { get; set; } = Environment.GetEnvironmentVariable("TLJ_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TheLastJump");
        /// <summary>The game is built for the Windows player, so the stand-in runs as that player on every machine.</summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static bool isBatchMode { get; set; }
        public static bool isPlaying => true;
        public static bool IsPlaying(Object o) => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string absoluteURL => "";
        public static CancellationToken exitCancellationToken => Exit.Token;
        /// <summary>
        /// Quit only cancels exitCancellationToken. It neither writes PlayerPrefs nor stops the
        /// host's loop, while Unity shuts the player down and saves PlayerPrefs when it quits; here
        /// prefs reach prefs.json only through Save.
        /// </summary>
        public static void Quit() => Exit.Cancel();
        public static bool CanStreamedLevelBeLoaded(string name) => SceneManager.Builders.ContainsKey(name);
    }

    /// <summary>Key-value store kept in prefs.json under persistentDataPath.</summary>
    public static partial class PlayerPrefs
    {
        static Dictionary<string, string> _values;
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");
        static Dictionary<string, string> Values => _values ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new();
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static string GetString(string key, string fallback = "") => Values.TryGetValue(key, out var v) ? v : fallback;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save()
        {
            try { Directory.CreateDirectory(Application.persistentDataPath); File.WriteAllText(FilePath, JsonSerializer.Serialize(Values)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new PlayerPrefsException(e.Message); }
        }
    }

    public sealed class PlayerPrefsException : Exception { public PlayerPrefsException(string error) : base(error) { } }

    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// progress jumps straight from 0 to 1, while Unity reports intermediate values while a
        /// scene loads.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public event Action<AsyncOperation> completed;
        internal void Finish() { isDone = true; completed?.Invoke(this); }
    }

    public partial class Awaitable
    {
        /// <summary>Completes on the main thread at the next frame.</summary>
        public static async Task NextFrameAsync(CancellationToken token = default)
        {
            int frame = Time.frameCount;
            while (Time.frameCount == frame) { token.ThrowIfCancellationRequested(); await Task.Yield(); }
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
        public RequireComponent(Type t, Type t1, Type t2) { m_Type0 = t; m_Type1 = t1; m_Type2 = t2; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace Unity.Scripting.LifecycleManagement
{
    [AttributeUsage(AttributeTargets.Class)] public sealed class AutoStaticsCleanupAttribute : Attribute { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        readonly string _name; readonly int _handle;
        internal Scene(string name, int handle) { _name = name; _handle = handle; }
        public string name => _name;
        public int handle => _handle;
        public bool isLoaded => _name != null;
        public bool IsValid() => _name != null;
        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle && a._name == b._name;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public bool Equals(Scene o) => this == o;
        public override bool Equals(object o) => o is Scene s && this == s;
        public override int GetHashCode() => _handle;
    }

    /// <summary>Scenes are code: the host registers a builder per scene name; loading destroys the old scene's objects and runs the builder.</summary>
    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> Builders = new();
        static Scene _active;
        static int _handles;
        internal static Scene? Loading;
        internal static readonly List<(string, AsyncOperation)> Pending = new();

        public static void Register(string name, Action build) => Builders[name] = build;
        public static Scene GetActiveScene() => _active;
        public static AsyncOperation LoadSceneAsync(string name) { var op = new AsyncOperation(); Pending.Add((name, op)); return op; }

        internal static void FinishLoads()
        {
            var pending = Pending.ToList(); Pending.Clear();
            foreach (var (name, op) in pending) { LoadNow(name); op.Finish(); }
        }

        static void LoadNow(string name)
        {
            // An unregistered name throws here, inside the next Tick, while Unity logs this
            // message as an error when LoadSceneAsync is called and returns null instead of an
            // operation.
            if (!Builders.TryGetValue(name, out var build)) throw new ArgumentException($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
            foreach (var go in GameObject.All.Where(g => g.transform.parent == null).ToList()) go.DestroyNow();
            var scene = new Scene(name, ++_handles);
            _active = scene;
            Loading = scene;
            try { build(); } finally { Loading = null; }
        }
    }
}
