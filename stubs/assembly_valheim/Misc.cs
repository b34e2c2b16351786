/*
 * Stand-in for the game's HUD and input services (assembly_valheim): MessageHud (keeps the messages
 * shown, localized), ZInput (the game's named buttons: a button is down when the host set it with
 * SetButton or when its default key is held in UnityEngine.Input; Down/Up hold for one frame; the
 * mouse wheel), Localization ($tokens replaced from a word table, $KEY_<button> by the button's
 * key) and GameCamera.
 * Stand-in only: MessageHud.Create/TakeMessages, ZInput.SetButton/SetScroll, GameCamera.Create,
 * GameAudio (the game's SFX mixer), and ZNet.StartLocalWorld (in Network.cs) which makes all of the
 * world's services at once.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The on-screen messages (top left and centre).</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    private static MessageHud m_instance;

    private readonly List<KeyValuePair<MessageType, string>> m_shown = new List<KeyValuePair<MessageType, string>>();
    private int m_taken;

    public static MessageHud instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text = text + " x" + amount;
        m_shown.Add(new KeyValuePair<MessageType, string>(type, text));
    }

    /// <summary>Stand-in only: the messages shown since the last call, in order.</summary>
    public List<KeyValuePair<MessageType, string>> TakeMessages()
    {
        var r = m_shown.GetRange(m_taken, m_shown.Count - m_taken);
        m_taken = m_shown.Count;
        return r;
    }

    /// <summary>Stand-in only: makes the "_MessageHud" object.</summary>
    public static MessageHud Create()
    {
        if (m_instance != null) return m_instance;
        return new GameObject("_MessageHud").AddComponent<MessageHud>();
    }
}

/// <summary>The game's named input buttons.</summary>
public static class ZInput
{
    private sealed class Button
    {
        public bool Held;
        public bool Down;
        public bool Up;
    }

    /// <summary>Clears the one-frame Down/Up flags and the wheel after each frame.</summary>
    private sealed class Updater : MonoBehaviour
    {
        private void LateUpdate() => EndFrame();
    }

    private static readonly Dictionary<string, Button> s_buttons = new Dictionary<string, Button>();
    private static float s_scroll;
    private static Updater s_updater;

    private static readonly Dictionary<string, KeyCode> s_keys = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "AltPlace", KeyCode.LeftShift },
        { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse1 },
        { "Remove", KeyCode.Mouse2 },
        { "Jump", KeyCode.Space },
        { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift },
        { "Forward", KeyCode.W },
        { "Backward", KeyCode.S },
        { "Left", KeyCode.A },
        { "Right", KeyCode.D },
        { "Inventory", KeyCode.Tab },
        { "BuildMenu", KeyCode.Mouse1 },
        { "JoyUse", KeyCode.JoystickButton0 },
        { "JoyAltKeys", KeyCode.JoystickButton4 },
        { "JoyJump", KeyCode.JoystickButton1 }
    };

    public static bool GetButton(string name)
    {
        if (s_buttons.TryGetValue(name, out Button b) && b.Held) return true;
        return s_keys.TryGetValue(name, out KeyCode k) && Input.GetKey(k);
    }

    public static bool GetButtonDown(string name)
    {
        if (s_buttons.TryGetValue(name, out Button b) && b.Down) return true;
        return s_keys.TryGetValue(name, out KeyCode k) && Input.GetKeyDown(k);
    }

    /// <summary>The name of the key a button is bound to ("E" for Use), as the hover texts show it.</summary>
    public static string GetBoundKeyString(string name)
    {
        if (!s_keys.TryGetValue(name, out KeyCode k)) return name;
        switch (k)
        {
            case KeyCode.Mouse0: return "$button_lmb";
            case KeyCode.Mouse1: return "$button_rmb";
            case KeyCode.Mouse2: return "$button_mmb";
            default: return k.ToString();
        }
    }

    public static float GetMouseScrollWheel() => s_scroll != 0f ? s_scroll : Input.mouseScrollDelta.y;

    /// <summary>
    /// Stand-in only: presses (down = true) or releases a named button. A press shows as
    /// GetButtonDown in the next frame's updates, a release as GetButtonUp; GetButton holds in between.
    /// </summary>
    public static void SetButton(string name, bool down)
    {
        EnsureUpdater();
        if (!s_buttons.TryGetValue(name, out Button b)) s_buttons[name] = b = new Button();
        if (down && !b.Held) b.Down = true;
        if (!down && b.Held) b.Up = true;
        b.Held = down;
    }

    /// <summary>Stand-in only: one notch (or more) of the mouse wheel in the next frame (+ up, - down).</summary>
    public static void SetScroll(float delta)
    {
        EnsureUpdater();
        s_scroll = delta;
    }

    private static void EnsureUpdater()
    {
        if (s_updater != null) return;
        GameObject go = new GameObject("_ZInput");
        Object.DontDestroyOnLoad(go);
        s_updater = go.AddComponent<Updater>();
    }

    private static void EndFrame()
    {
        foreach (Button b in s_buttons.Values)
        {
            b.Down = false;
            b.Up = false;
        }
        s_scroll = 0f;
    }
}

/// <summary>The game's text table: "$word" tokens become the current language's text.</summary>
public class Localization
{
    private static Localization m_instance;
    private static readonly Regex s_wordRegex = new Regex(@"\$([A-Za-z0-9_]+)");

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (m_instance == null) m_instance = new Localization();
            return m_instance;
        }
    }

    private Localization()
    {
        AddWord("msg_missingrequirement", "Missing requirements");
        AddWord("msg_youdied", "You died");
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_wordRegex.Replace(text, m => Translate(m.Groups[1].Value));
    }

    public string Translate(string word)
    {
        if (word.StartsWith("$")) word = word.Substring(1);
        if (word.StartsWith("KEY_")) return ZInput.GetBoundKeyString(word.Substring(4));
        return m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
    }
}

/// <summary>The player's camera.</summary>
public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;

    public static GameCamera instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    /// <summary>Stand-in only: makes the "Main Camera" object with GameCamera at a pose.</summary>
    public static GameCamera Create(Vector3 position, Quaternion rotation)
    {
        if (m_instance != null) return m_instance;
        GameObject go = new GameObject("Main Camera");
        go.transform.position = position;
        go.transform.rotation = rotation;
        return go.AddComponent<GameCamera>();
    }
}

/// <summary>
/// Stand-in only: the game's audio mixer: "Master" with the groups "SFX" (where the game's sound
/// effects play) and "Effects", and the exposed float "SfxVol" (dB).
/// </summary>
public static class GameAudio
{
    private static UnityEngine.Audio.AudioMixer s_mixer;
    private static UnityEngine.Audio.AudioMixerGroup s_sfx;

    public static UnityEngine.Audio.AudioMixer Mixer()
    {
        if (s_mixer == null)
        {
            s_mixer = UnityEngine.Audio.AudioMixer.CreateForHost("MasterMixer");
            s_sfx = s_mixer.AddGroup("SFX");
            s_mixer.AddGroup("Effects", s_sfx);
            s_mixer.ExposeParameter("SfxVol", 0f);
        }
        return s_mixer;
    }

    public static UnityEngine.Audio.AudioMixerGroup SfxGroup()
    {
        Mixer();
        return s_sfx;
    }
}
