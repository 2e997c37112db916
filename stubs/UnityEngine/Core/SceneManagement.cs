// Stand-in for UnityEngine.SceneManagement: the build list's scenes, loaded by name from the builders that
// src/Assets/Design registers (Unity reads them from .unity files), with sceneLoaded and AsyncOperation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        readonly int handleField;
        internal Scene(int handle) { handleField = handle; }

        internal SceneManager.Loaded data { get { int h = handleField; return SceneManager.all.FirstOrDefault(s => s.handle == h); } }
        public int handle => handleField;
        public string name => data?.name;
        public string path => data?.path;
        public int buildIndex => data?.buildIndex ?? -1;
        public bool isLoaded => data?.isLoaded ?? false;
        public bool IsValid() => data != null;
        public GameObject[] GetRootGameObjects()
        {
            int h = handleField;
            return Engine.objects.Where(g => g.sceneHandle == h && g.transform.parent == null && !g.destroyed).ToArray();
        }
        public int rootCount => GetRootGameObjects().Length;

        public bool Equals(Scene other) => handleField == other.handleField;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handleField;
        public static bool operator ==(Scene a, Scene b) => a.handleField == b.handleField;
        public static bool operator !=(Scene a, Scene b) => a.handleField != b.handleField;
    }

    public static class SceneManager
    {
        internal sealed class Loaded
        {
            public int handle, buildIndex;
            public string name, path;
            public bool isLoaded;
        }

        internal static readonly List<(string name, Action build)> buildList = new List<(string, Action)>();
        internal static readonly List<Loaded> all = new List<Loaded>();
        static readonly Queue<(Loaded scene, LoadSceneMode mode, AsyncOperation operation)> loads = new Queue<(Loaded, LoadSceneMode, AsyncOperation)>();
        static int nextHandle = 1;
        internal static int activeHandle, dontDestroyHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        static IEnumerable<Loaded> Open => all.Where(s => s.handle != dontDestroyHandle);
        public static int sceneCount => Open.Count();
        public static Scene GetSceneAt(int index) => new Scene(Open.ElementAt(index).handle);
        public static Scene GetActiveScene() => new Scene(activeHandle);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            // The target scene is not checked here; Unity throws ArgumentException when it is
            // invalid or not loaded.
            Engine.MoveToScene(go, scene.handle);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            if (IndexOf(sceneName) < 0)
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var operation = new AsyncOperation();
            loads.Enqueue((Entry(sceneName), mode, operation));
            return operation;
        }

        internal static int IndexOf(string nameOrPath)
        {
            string name = Path.GetFileNameWithoutExtension(nameOrPath);
            return buildList.FindIndex(s => s.name == name);
        }

        internal static void ProcessLoads()
        {
            if (loads.Count == 0) return;
            var (scene, mode, operation) = loads.Dequeue();
            Load(scene, mode);
            operation.Complete();
        }

        /// <summary>A scene's entry exists from the start of its load, unloaded until the load completes, as in Unity.</summary>
        static Loaded Entry(string name)
        {
            int index = IndexOf(name);
            var scene = new Loaded { handle = nextHandle++, buildIndex = index, name = buildList[index].name, path = "Assets/Design/Scenes/" + buildList[index].name + ".unity" };
            all.Add(scene);
            return scene;
        }

        internal static void LoadNow(string name, LoadSceneMode mode) => Load(Entry(name), mode);

        static void Load(Loaded scene, LoadSceneMode mode)
        {
            int index = scene.buildIndex;
            if (dontDestroyHandle == 0) all.Add(new Loaded { handle = dontDestroyHandle = nextHandle++, name = "DontDestroyOnLoad", buildIndex = -1, isLoaded = true });
            if (mode == LoadSceneMode.Single)
                foreach (Loaded old in Open.Where(s => s.isLoaded).ToArray())
                {
                    foreach (GameObject root in new Scene(old.handle).GetRootGameObjects()) Engine.DestroyNow(root);
                    old.isLoaded = false;
                    all.Remove(old);
                    sceneUnloaded?.Invoke(new Scene(old.handle));
                }
            scene.isLoaded = true;
            if (mode == LoadSceneMode.Single || activeHandle == 0) activeHandle = scene.handle;
            Engine.buildingScene = scene.handle;
            using (Engine.Batch())
            {
                try { buildList[index].build(); }
                finally { Engine.buildingScene = 0; }
            }
            sceneLoaded?.Invoke(new Scene(scene.handle), mode);
        }

        internal static void Reset()
        {
            all.Clear();
            loads.Clear();
            activeHandle = dontDestroyHandle = 0;
            sceneLoaded = null;
            sceneUnloaded = null;
        }
    }

    public static class SceneUtility
    {
        /// <summary>
        /// Matches on the file name alone, so any folder or extension finds the scene; Unity
        /// compares the full path as listed in the build settings.
        /// </summary>
        public static int GetBuildIndexByScenePath(string scenePath) => SceneManager.IndexOf(scenePath);
    }
}

namespace UnityEngine
{
    using UnityEngine.SceneManagement;

    /// <summary>Stand-in only (not Unity API): what Unity reads from the build settings, scene and Resources files,
    /// registered by the game's src/Assets/Design builders.</summary>
    public static class BuildSettings
    {
        internal static readonly Dictionary<string, Func<Object>> resources = new Dictionary<string, Func<Object>>();

        /// <summary>Adds a scene to the end of the build list; <paramref name="build"/> makes its objects when it loads.</summary>
        public static void AddScene(string name, Action build)
        {
            if (SceneManager.IndexOf(name) < 0) SceneManager.buildList.Add((name, build));
        }

        /// <summary>Makes an asset loadable by <see cref="Resources.Load{T}"/> under <paramref name="path"/>; built as an asset on first load.</summary>
        public static void AddResource(string path, Func<Object> build) => resources[path] = build;

        /// <summary>Sets a serialized field by name, as a scene or prefab file would.</summary>
        public static T Set<T>(this T target, string field, object value) where T : class
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                if (f == null) continue;
                f.SetValue(target, value);
                return target;
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }
    }
}
