// Stand-in for UnityEngine's runtime services: Time (from the stand-in loop's clock), Debug (to standard output),
// Application, PlayerPrefs (kept in a JSON file), Resources, Cursor, QualitySettings and AsyncOperation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        static double clock, fixedClock, scaledClock;
        static float delta, unscaledDelta;
        static bool inFixedStep;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float deltaTime => inFixedStep ? fixedDeltaTime : delta;
        public static float unscaledDeltaTime => unscaledDelta;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => inFixedStep ? fixedClock : scaledClock;
        public static float fixedTime => (float)fixedClock;
        public static float unscaledTime => (float)clock;
        public static double unscaledTimeAsDouble => clock;
        /// <summary>
        /// Here this is the sum of frame deltas, so it stands still within a frame; Unity's counts
        /// real elapsed time and advances during a frame too.
        /// </summary>
        public static float realtimeSinceStartup => (float)clock;
        public static double realtimeSinceStartupAsDouble => clock;
        public static bool inFixedTimeStep => inFixedStep;

        internal static void Reset() { clock = fixedClock = scaledClock = 0; delta = unscaledDelta = 0; frameCount = 0; timeScale = 1f; }
        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDelta = dt;
            delta = dt * timeScale;
            clock += dt;
            scaledClock += delta;
        }
        internal static void BeginFixedStep() { inFixedStep = true; fixedClock += fixedDeltaTime; }
        internal static void EndFixedStep() => inFixedStep = false;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>
        /// Always true here; Unity gives true only in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
        public static void LogAssertion(object message) => Write(LogType.Assert, message, null);

        /// <summary>Every message logged, as Unity's Application.logMessageReceived reports them.</summary>
        public static event Action<string, string, LogType> logMessageReceived;

        static void Write(LogType type, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            lock (typeof(Debug))
                Console.Out.WriteLine(type == LogType.Log ? text : type + ": " + text);
            logMessageReceived?.Invoke(text, message is Exception e ? e.StackTrace : "", type);
        }
    }

    public static class Application
    {
        public static bool isPlaying => Engine.isRunning;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Fixed values here, with the same product name used for persistentDataPath; Unity reads
        /// product name and version from the Player Settings.
        /// </summary>
        public static string productName => "ProjectS";
        public static string version => "0.1";
        public static string dataPath => AppContext.BaseDirectory;
        /// <summary>Where PlayerPrefs and saved data live: the UNITY_PERSISTENT_DATA_PATH setting, else the user's Unity folder.</summary>
        public static string persistentDataPath => Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH") is string path && path.Length > 0
            ? path : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "ProjectS");
        public static void Quit() => Engine.quitRequested = true;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values != null) return values;
                try { values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(System.IO.File.ReadAllText(File)); }
                catch (Exception) { }
                return values ??= new Dictionary<string, JsonElement>();
            }
        }

        internal static void Reload() => values = null;
        static void Put(string key, object value) => Values[key] = JsonSerializer.SerializeToElement(value);

        public static void SetInt(string key, int value) => Put(key, value);
        public static void SetFloat(string key, float value) => Put(key, value);
        public static void SetString(string key, string value) => Put(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            System.IO.File.WriteAllText(File, JsonSerializer.Serialize(Values));
        }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Load(path) as T ?? (Load(path) as GameObject)?.GetComponent<T>();
        public static Object Load(string path)
        {
            if (loaded.TryGetValue(path, out Object asset) && asset) return asset;
            if (!BuildSettings.resources.TryGetValue(path, out var build)) return null;
            return loaded[path] = Engine.Asset(build);
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Both are only stored; Unity applies them to the system cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public class AsyncOperation
    {
        Action<AsyncOperation> completedHandlers;

        public bool isDone { get; private set; }
        public float progress { get; private set; }
        /// <summary>
        /// Not consulted when SceneManager.ProcessLoads completes a load; in Unity, false holds a
        /// scene load at progress 0.9 without activating it.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else completedHandlers += value; }
            remove => completedHandlers -= value;
        }

        internal void Complete()
        {
            progress = 1f;
            isDone = true;
            completedHandlers?.Invoke(this);
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }
}
