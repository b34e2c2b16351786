/*
 * Stand-in for Unity's engine services: UnityEngine.Debug (prints to the console and raises
 * Application.logMessageReceived), Application, SystemInfo (reports a graphics device; stand-in
 * only SystemInfo.SetGraphicsDeviceType for a headless host), Input and KeyCode (stand-in only
 * Input.SetKey for the host), LayerMask (the game's fixed layer table) and Resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The log events, the device type, the held keys and the layer table are static and
    /// process-wide, so what the host sets with SetKey or SetGraphicsDeviceType holds for every
    /// caller until it is changed. Key presses reach GetKeyDown and GetKeyUp only when BeginFrame
    /// runs.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {

        /// <summary>
        /// Both events fire right away on the calling thread, whereas Unity raises
        /// logMessageReceived only for main-thread messages. The context argument is ignored. The
        /// stack trace passed is the exception's full text for exceptions and empty for all other
        /// types.
        /// </summary>
        private static void Write(LogType type, object message, Object context)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            if (type == LogType.Log) Console.Out.WriteLine(prefix + text);
            else Console.Error.WriteLine(prefix + text);
            Application.RaiseLog(text, type == LogType.Exception ? text : "", type);
        }
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    /// <summary>Reports a real graphics device by default; the host can switch to Null (headless).</summary>
    public static class SystemInfo
    {
        private static GraphicsDeviceType s_Device = GraphicsDeviceType.Vulkan;

        public static GraphicsDeviceType graphicsDeviceType => s_Device;

        /// <summary>Stand-in only: sets what graphicsDeviceType reports (Null for a headless/server host).</summary>
        public static void SetGraphicsDeviceType(GraphicsDeviceType type) { s_Device = type; }
    }

    public struct LayerMask
    {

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

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < s_Layers.Length; i++) if (s_Layers[i] != null && s_Layers[i] == layerName) return i;
            return -1;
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
    /// Keyboard state set by the host (stand-in only SetKey); the mouse wheel stands still. GetKeyDown
    /// is true in the first frame after a key went down, GetKeyUp in the first frame after it went up.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_PendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_PendingUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();

        /// <summary>Stand-in only: presses (down = true) or releases a key; seen from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (s_Held.Add(key)) s_PendingDown.Add(key);
            }
            else if (s_Held.Remove(key)) s_PendingUp.Add(key);
        }

        internal static void BeginFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            s_Down.UnionWith(s_PendingDown);
            s_Up.UnionWith(s_PendingUp);
            s_PendingDown.Clear();
            s_PendingUp.Clear();
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key) || s_Up.Contains(key) && s_Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static Vector2 mouseScrollDelta => new Vector2(0f, 0f);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects().OfType<T>().ToArray();
    }
}
