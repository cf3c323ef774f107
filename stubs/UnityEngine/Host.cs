// Stand-in for Unity's player loop and runtime services (Time, Input, scenes, Application, PlayerPrefs, Debug) plus Host, the entry the example and the tests drive.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Host
    {
        // Destroys everything without messages and starts over in a fresh "Init" scene at time 0.
        public static void Reset()
        {
            foreach (Object o in Object.All.Values)
            {
                o.Destroyed = true;
            }
            Object.All.Clear();
            Engine.Behaviours.Clear();
            Engine.Coroutines.Clear();
            Engine.Pending.Clear();
            SceneManager.ClearLoaded();
            SceneManager.Active = SceneManager.Create("Init");
            SceneManager.Ddol = default;
            Time.T = 0;
            Time.LevelStart = 0;
            Time.Dt = 0f;
            Time.Frames = 0;
            Input.Down.Clear();
        }

        // One frame: time, Start, Update, coroutines, LateUpdate, OnTriggerStay, deferred destroys; then keys are released.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Dt = dt;
            Time.T += dt;
            Time.Frames++;
            Engine.Frame();
            Input.Down.Clear();
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            double end = Time.T + seconds - 1e-6;
            while (Time.T < end)
            {
                Frame(dt);
            }
        }

        // Single-mode load: everything but DontDestroyOnLoad objects and assets is destroyed (OnDisable, OnDestroy).
        public static Scene LoadScene(string name)
        {
            int keep = SceneManager.Ddol.handle;
            var doomed = new List<GameObject>();
            foreach (Object o in Object.All.Values)
            {
                if (o is GameObject go && go.transform._parent is null && !go._asset && (keep == 0 || go._scene.handle != keep))
                {
                    doomed.Add(go);
                }
            }
            foreach (GameObject go in doomed)
            {
                Engine.DestroyNow(go);
            }
            Engine.Pending.RemoveAll(p => p.Target.Destroyed);
            Scene scene = SceneManager.Create(name);
            SceneManager.Active = scene;
            Time.LevelStart = Time.T;
            SceneManager.RaiseLoaded(scene);
            return scene;
        }

        public static void Press(KeyCode key) => Input.Down.Add(key);

        // go's hierarchy becomes a prefab asset: kept across scene loads, never updated, not found by
        // FindObjectsOfType; Instantiate makes live copies. Mark it before adding components to skip their Awake.
        public static void MarkAsset(GameObject go)
        {
            if (go.transform._parent is not null)
            {
                go.transform.SetParent(null, true);
            }
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                b._running = false;
                Engine.StopCoroutines(b);
            }
            go._asset = true;
            go._scene = default;
        }
    }

    public static class Time
    {
        internal static double T;
        internal static double LevelStart;
        internal static float Dt;
        internal static int Frames;

        public static float time => (float)T;
        /// <summary>
        /// With no time scale in this stub, unscaledTime always equals time; in Unity the two
        /// differ whenever Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => (float)T;
        public static float deltaTime => Dt;
        public static int frameCount => Frames;
        public static float timeSinceLevelLoad => (float)(T - LevelStart);
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// GetKey reads the same set as GetKeyDown, and that set is cleared after every frame, so a
        /// key given to Host.Press counts as held only during the next frame; in Unity GetKey stays
        /// true for every frame the key is held down.
        /// </summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);
    }

    public enum SystemLanguage
    {
        Chinese = 6,
        English = 10,
        Spanish = 34,
        ChineseSimplified = 40,
        ChineseTraditional = 41
    }

    public static class Application
    {
        /// <summary>
        /// Only the "zh" and "es" UI cultures are mapped, and every other culture gives English;
        /// Unity reports the device's own language instead. Chinese and ChineseTraditional are
        /// never returned here.
        /// </summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "zh":
                        return SystemLanguage.ChineseSimplified;
                    case "es":
                        return SystemLanguage.Spanish;
                    default:
                        return SystemLanguage.English;
                }
            }
        }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Nothing is ever stored, so the default value is always returned; Unity returns the saved
        /// value when the key exists.
        /// </summary>
        public static float GetFloat(string key, float defaultValue) => defaultValue;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Info   : Unity Log] " + message);
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning: Unity Log] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error  : Unity Log] " + message);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        internal Scene(int handle, string name)
        {
            this.handle = handle;
            this.name = name;
        }

        public int handle { get; }
        public string name { get; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static int _handles;
        internal static Scene Active = Create("Init");
        internal static Scene Ddol;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => Active;

        internal static Scene Create(string name) => new Scene(++_handles, name);

        internal static Scene DontDestroyScene()
        {
            if (!Ddol.IsValid())
            {
                Ddol = Create("DontDestroyOnLoad");
            }
            return Ddol;
        }

        internal static void ClearLoaded() => sceneLoaded = null;

        internal static void RaiseLoaded(Scene scene)
        {
            if (sceneLoaded == null)
            {
                return;
            }
            foreach (Delegate handler in sceneLoaded.GetInvocationList())
            {
                try
                {
                    ((UnityAction<Scene, LoadSceneMode>)handler)(scene, LoadSceneMode.Single);
                }
                catch (Exception e)
                {
                    Engine.LogException(e);
                }
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    // Only the namespace is needed (an unused `using` in src).
    public static class InputSystem
    {
    }
}
