/*
 * Stand-in for the game's console (assembly_valheim): Terminal with its command registry
 * (Terminal.commands; a new ConsoleCommand adds itself, as in the game), ConsoleEventArgs (Args[0]
 * is the command word) and TryRunCommand, and Console, the in-game console whose Print lines are
 * kept in a buffer. Stand-in only: Console.Create makes the console object, TakeLines hands the
 * printed lines to the host. As in the game, commands marked as cheats run only after
 * "devcommands" (which toggles Terminal.m_cheat).
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>A text window that runs typed commands.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>The typed line split at spaces; Args[0] is the command itself.</summary>
    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            FullLine = line;
            Args = line.Split(' ');
        }
    }

    /// <summary>A console command; making one registers it in Terminal.commands under its lower-case name.</summary>
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool OnlyAdmin;

        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLower();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        public object RunAction(ConsoleEventArgs args)
        {
            if (action != null)
            {
                action(args);
                return true;
            }
            return false;
        }

        public bool IsValid(Terminal context) => !IsCheat || m_cheat;
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Cheats (devcommands) on.</summary>
    public static bool m_cheat;

    protected readonly List<string> m_chatBuffer = new List<string>();
    private int m_taken;

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }

    /// <summary>Runs a typed line: the command named by its first word, with the whole line as arguments.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        text = text.Trim();
        string[] words = text.Split(' ');
        if (commands.TryGetValue(words[0].ToLower(), out ConsoleCommand cmd))
        {
            if (skipAllowedCheck || cmd.IsValid(this))
            {
                object r = cmd.RunAction(new ConsoleEventArgs(text, this));
                if (r is string failure) AddString("Error executing command: " + failure);
            }
            else if (!silentFail)
            {
                AddString("'" + text + "' is not valid in the current context.");
            }
        }
        else if (!silentFail)
        {
            AddString("'" + words[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
        }
    }

    /// <summary>Stand-in only: the buffer's lines added since the last call.</summary>
    public List<string> TakeLines()
    {
        var lines = m_chatBuffer.GetRange(m_taken, m_chatBuffer.Count - m_taken);
        m_taken = m_chatBuffer.Count;
        return lines;
    }
}

/// <summary>The in-game console (F5).</summary>
public class Console : Terminal
{
    private static Console m_instance;
    private bool m_visible;

    public static Console instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        if (!commands.ContainsKey("devcommands"))
        {
            new ConsoleCommand("devcommands", "enables cheats", args =>
            {
                m_cheat = !m_cheat;
                args.Context.AddString("Dev commands: " + m_cheat);
            });
        }
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    public void Print(string text)
    {
        AddString(text);
    }

    /// <summary>Stand-in only: makes the "_Console" object with the Console.</summary>
    public static Console Create()
    {
        if (m_instance != null) return m_instance;
        return new GameObject("_Console").AddComponent<Console>();
    }
}
