// Stand-in for the Unity engine (UnityEngine): frame loop, time, scenes, resources and console log. Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Host-side: drives frames the way the player loop does (one fixed step per frame).</summary>
    public static class EngineLoop
    {
        internal static readonly List<(Object obj, double due)> pendingDestroy = new List<(Object, double)>();

        public static void Frame()
        {
            Time.Advance();
            RunStarts();
            Pass(Lifecycle.Msg.FixedUpdate);
            Physics.Simulate(Time.fixedDeltaTime);
            RunStarts();
            Pass(Lifecycle.Msg.Update);
            Pass(Lifecycle.Msg.LateUpdate);
            FlushDestroyed();
        }
        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static void RunFor(float seconds) => Frames((int)Math.Ceiling(seconds / Time.fixedDeltaTime - 1e-4));

        static void RunStarts()
        {
            foreach (var m in Lifecycle.Sorted().ToArray())
                if (!m.started && m.isActiveAndEnabled) { m.started = true; Lifecycle.Send(m, Lifecycle.Msg.Start); }
        }
        static void Pass(Lifecycle.Msg msg)
        {
            foreach (var m in Lifecycle.Sorted().ToArray())
                if (m.started && m.isActiveAndEnabled) Lifecycle.Send(m, msg);
        }
        static void FlushDestroyed()
        {
            for (int i = 0; i < pendingDestroy.Count;)
            {
                var (obj, due) = pendingDestroy[i];
                if (due > Time.now + 1e-5) { i++; continue; }
                pendingDestroy.RemoveAt(i);
                Lifecycle.DestroyNow(obj);
            }
        }
    }

    public static class Time
    {
        internal static double now;
        public static float time => (float)now;
        public static float unscaledTime => (float)now;
        public static float deltaTime => fixedDeltaTime;
        public static float fixedDeltaTime => 0.02f;
        public static int frameCount { get; private set; }
        internal static void Advance() { frameCount++; now = frameCount * 0.02; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Host-side: makes <see cref="Load(string, Type)"/> find the asset under the path.</summary>
        public static void Register(string path, Object asset) => assets[path] = asset;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null || !assets.TryGetValue(path, out var asset) || asset == null) return null;
            if (systemTypeInstance.IsInstanceOfType(asset)) return asset;
            return asset is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance) ? go.GetComponent(systemTypeInstance) : null;
        }
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public readonly struct Scene
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        internal const int KeptHandle = -1;
        static readonly Scene kept = new Scene(KeptHandle, "DontDestroyOnLoad");
        static Scene active = new Scene(1, "Start");
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;
        internal static Scene ByHandle(int handle) => handle == KeptHandle ? kept : handle == active.handle ? active : new Scene(handle, "");

        /// <summary>Unloads every root object not kept by DontDestroyOnLoad, then makes the new scene active.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var go in GameObject.all.ToArray())
                if (!go.destroyed && ReferenceEquals(go.transform.parent, null) && go.sceneHandle != KeptHandle) Lifecycle.DestroyNow(go);
            active = new Scene(active.handle + 1, sceneName);
            foreach (var handler in sceneLoaded?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { ((Action<Scene, LoadSceneMode>)handler)(active, LoadSceneMode.Single); }
                catch (Exception e) { Debug.LogException(e); }
        }
    }
}
