/*
 * Stand-in for KydlCore's console commands (KydlCore.Common.KyCommand / KyCommands), from the
 * mod's command class: a KyCommand has a name, help text, a cheat flag and Run(args) where args
 * are the words after the command name. KyCommands.Add registers it as a command of the game's
 * console (Terminal.ConsoleCommand), so a typed "name a b" line runs Run(["a", "b"]).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KydlCore.Common
{
    public abstract class KyCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }

    public static class KyCommands
    {
        private static readonly Dictionary<string, KyCommand> Added = new Dictionary<string, KyCommand>();

        public static bool Add(KyCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) return false;
            Added[cmd.Name] = cmd;
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, (Terminal.ConsoleEvent)(args => Invoke(cmd, args)), cmd.IsCheat);
            ModLog.Verbose("KyCommands: console command '" + cmd.Name + "' added" + (cmd.IsCheat ? " (cheat)" : ""));
            return true;
        }

        private static void Invoke(KyCommand cmd, Terminal.ConsoleEventArgs args)
        {
            string[] words = args != null && args.Args != null ? args.Args.Skip(1).ToArray() : new string[0];
            try { cmd.Run(words); }
            catch (Exception e) { ModLog.Error("Command '" + cmd.Name + "' failed: " + e); }
        }
    }
}
