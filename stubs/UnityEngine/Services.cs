/*
 * Stand-in for Unity's engine services: UnityEngine.Debug (prints to the console and raises
 * Application.logMessageReceived), Application, SystemInfo (reports a graphics device; stand-in
 * only SystemInfo.SetGraphicsDeviceType for a headless host), Input and KeyCode (stand-in only
 * Input.SetKey / Input.SetScroll for the host), LayerMask (the game's fixed layer table), Screen,
 * Cursor and Resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static bool isDebugBuild => false;

        private static void Write(LogType type, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            if (type == LogType.Log) Console.Out.WriteLine(prefix + text);
            else Console.Error.WriteLine(prefix + text);
            Application.RaiseLog(text, type == LogType.Exception ? text : "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed", null); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message, null); }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void Break() { }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum SystemLanguage { English = 10, Unknown = 43 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "0.0.0";
        public static string unityVersion => "2022.3.50f1";
        public static string productName => "valheim";
        public static string companyName => "IronGate";
        public static string identifier => "";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => System.IO.Path.Combine(AppContext.BaseDirectory, "valheim_Data");
        public static string persistentDataPath => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-standin-persistent");
        public static string streamingAssetsPath => System.IO.Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => System.IO.Path.GetTempPath();

        /// <summary>Raises quitting (the host decides what else quitting means).</summary>
        public static void Quit() => quitting?.Invoke();
        public static void Quit(int exitCode) => Quit();
        public static void OpenURL(string url) { }
    }

    /// <summary>Reports a real graphics device by default; the host can switch to Null (headless).</summary>
    public static class SystemInfo
    {
        private static GraphicsDeviceType s_Device = GraphicsDeviceType.Vulkan;

        public static GraphicsDeviceType graphicsDeviceType => s_Device;

        /// <summary>Stand-in only: sets what graphicsDeviceType reports (Null for a headless/server host).</summary>
        public static void SetGraphicsDeviceType(GraphicsDeviceType type) { s_Device = type; }

        public static string graphicsDeviceName => s_Device == GraphicsDeviceType.Null ? "Null Device" : "Stand-in GPU";
        public static string graphicsDeviceVersion => s_Device.ToString();
        public static int graphicsMemorySize => s_Device == GraphicsDeviceType.Null ? 0 : 4096;
        public static int graphicsShaderLevel => s_Device == GraphicsDeviceType.Null ? 0 : 50;
        public static bool supportsComputeShaders => s_Device != GraphicsDeviceType.Null;
        public static bool supportsInstancing => s_Device != GraphicsDeviceType.Null;
        public static int maxTextureSize => 16384;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string deviceName => Environment.MachineName;
        public static string deviceUniqueIdentifier => "standin-device";
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => 16384;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public struct LayerMask
    {
        private int m_Mask;

        // The game's layer table (fixed numbers).
        private static readonly string[] s_Layers = BuildLayers();
        private static string[] BuildLayers()
        {
            var l = new string[32];
            l[0] = "Default"; l[1] = "TransparentFX"; l[2] = "Ignore Raycast"; l[4] = "Water"; l[5] = "UI";
            l[8] = "effect"; l[9] = "character"; l[10] = "piece"; l[11] = "terrain"; l[12] = "item";
            l[13] = "ghost"; l[14] = "character_trigger"; l[15] = "static_solid"; l[16] = "piece_nonsolid";
            l[17] = "character_ghost"; l[18] = "hitbox"; l[19] = "skybox"; l[20] = "Default_small";
            l[21] = "WaterVolume"; l[22] = "weapon"; l[23] = "blocker"; l[24] = "pathblocker"; l[25] = "viewblock";
            l[26] = "character_net"; l[27] = "character_noenv"; l[28] = "vehicle"; l[29] = "smoke";
            l[31] = "LayerFront";
            return l;
        }

        public LayerMask(int mask) { m_Mask = mask; }
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask(intVal);

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < s_Layers.Length; i++) if (s_Layers[i] != null && s_Layers[i] == layerName) return i;
            return -1;
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Layers[layer] ?? "" : "";
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42,
        Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112,
        Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, RightApple = 309, LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
        JoystickButton0 = 330, JoystickButton1 = 331, JoystickButton2 = 332, JoystickButton3 = 333, JoystickButton4 = 334, JoystickButton5 = 335,
        JoystickButton6 = 336, JoystickButton7 = 337, JoystickButton8 = 338, JoystickButton9 = 339
    }

    /// <summary>
    /// Keyboard/mouse state set by the host (stand-in only SetKey / SetScroll). GetKeyDown is true in
    /// the first frame after a key went down, GetKeyUp in the first frame after it went up.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_PendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_PendingUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static float s_PendingScroll, s_Scroll;

        /// <summary>Stand-in only: presses (down = true) or releases a key; seen from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (s_Held.Add(key)) s_PendingDown.Add(key);
            }
            else if (s_Held.Remove(key)) s_PendingUp.Add(key);
        }

        /// <summary>Stand-in only: the mouse scroll wheel value for the next frame.</summary>
        public static void SetScroll(float value) { s_PendingScroll = value; }

        internal static void BeginFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            s_Down.UnionWith(s_PendingDown);
            s_Up.UnionWith(s_PendingUp);
            s_PendingDown.Clear();
            s_PendingUp.Clear();
            s_Scroll = s_PendingScroll;
            s_PendingScroll = 0f;
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key) || s_Up.Contains(key) && s_Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetKey(string name) => TryKey(name, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryKey(name, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryKey(name, out var k) && GetKeyUp(k);
        private static bool TryKey(string name, out KeyCode k) => Enum.TryParse(name?.Replace(" ", ""), true, out k);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName) => axisName == "Mouse ScrollWheel" ? s_Scroll : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static Vector2 mouseScrollDelta => new Vector2(0f, s_Scroll);
        public static Vector3 mousePosition => new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;
        public static string inputString => "";
        public static bool mousePresent => true;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects().OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.LiveObjects().Where(type.IsInstanceOfType).ToArray();
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static Object Load(string path, Type systemTypeInstance) => null;
        public static T[] LoadAll<T>(string path) where T : Object => new T[0];
        public static T GetBuiltinResource<T>(string path) where T : Object => null;
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        public static void UnloadAsset(Object assetToUnload) { }
    }
}
