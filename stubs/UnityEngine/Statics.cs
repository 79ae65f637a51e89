// Stand-in for Unity's static services (UnityEngine, UnityEngine.SceneManagement): Time, Input,
// Cursor, Application, Debug, PlayerPrefs (in memory), JsonUtility (System.Text.Json) and the
// scene manager. The host sets time and input through EngineHost.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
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
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303,
        LeftShift = 304
    }

    public static class Input
    {
        internal static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        internal static readonly HashSet<int> mouseButtons = new HashSet<int>();
        internal static readonly HashSet<int> mouseButtonsDown = new HashSet<int>();

        public static Vector3 mousePosition { get; internal set; }

        /// <summary>
        /// An axis the host holds wins; otherwise Horizontal and Vertical follow the A/D, W/S and
        /// arrow keys, as the default input settings map them.
        /// </summary>
        public static float GetAxis(string axisName)
        {
            if (axes.TryGetValue(axisName, out float value)) return value;
            if (axisName == "Horizontal") return KeyAxis(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
            if (axisName == "Vertical") return KeyAxis(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow);
            return 0f;
        }

        /// <summary>
        /// Neither axis call smooths here, so keys give -1, 0 or 1 at once; Unity's GetAxis ramps
        /// keyboard axes by the axis's gravity and sensitivity, and only GetAxisRaw is unsmoothed.
        /// </summary>
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);

        public static bool GetKey(KeyCode key) => keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetMouseButton(int button) => mouseButtons.Contains(button);
        public static bool GetMouseButtonDown(int button) => mouseButtonsDown.Contains(button);

        private static float KeyAxis(KeyCode positive, KeyCode positiveAlt, KeyCode negative, KeyCode negativeAlt)
        {
            float value = 0f;
            if (GetKey(positive) || GetKey(positiveAlt)) value += 1f;
            if (GetKey(negative) || GetKey(negativeAlt)) value -= 1f;
            return value;
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static bool isPlaying => true;

        /// <summary>
        /// Asks the host to stop after the current frame.
        /// </summary>
        public static void Quit() => EngineHost.QuitRequested = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[error] " + message);
    }

    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static void SetString(string key, string value) => values[key] = value;
        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
    }

    public static class JsonUtility
    {
        /// <summary>
        /// These options also let public properties with setters be written and read, while Unity's
        /// JsonUtility handles serializable fields only, not properties.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            IgnoreReadOnlyProperties = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), options);

        /// <summary>
        /// Throws on text that is not JSON.
        /// </summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            return JsonSerializer.Deserialize<T>(json, options);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal int handle;
        internal string sceneName;
        internal int index;

        public string name => sceneName;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => EngineHost.RequestLoad(sceneName, -1);
        /// <summary>
        /// mode is dropped, so an Additive load is requested the same way as a Single one.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => EngineHost.RequestLoad(sceneName, -1);
        public static void LoadScene(int sceneBuildIndex) => EngineHost.RequestLoad(null, sceneBuildIndex);
        public static Scene GetActiveScene() => EngineHost.ActiveScene;
    }
}
