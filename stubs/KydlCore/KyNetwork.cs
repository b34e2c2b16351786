/*
 * Stand-in for KydlCore's server sync (KydlCore.ServerSync), from ModSync: Register records a
 * mod's network registration (guid, name, version, level; level Mod = the mod is required on
 * every player) as a ConfigSync. Share marks one config entry as decided by the server;
 * ShareAdminOnly shares every entry of a config file that the file itself marks admin-only (an
 * entry whose description carries a tag object with a true IsAdminOnly field or property, the
 * BepInEx ConfigurationManager convention) and returns how many it shared. With one local player
 * who is also the server there is nothing to send, so sharing is only recorded.
 * Stand-in only: Describe writes the registrations and their shared entries as text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;

namespace KydlCore.ServerSync
{
    public enum KyNetworkLevel
    {
        Mod,
    }

    public sealed class ConfigSync
    {
        private readonly List<ConfigEntryBase> _shared = new List<ConfigEntryBase>();

        internal ConfigSync(string guid, string name, string version, KyNetworkLevel level)
        {
            Guid = guid;
            Name = name;
            CurrentVersion = version;
            Level = level;
        }

        public string Guid { get; }
        public string Name { get; }
        public string CurrentVersion { get; }
        public KyNetworkLevel Level { get; }
        public bool ModRequired => Level == KyNetworkLevel.Mod;

        /// <summary>The entries whose values the server decides.</summary>
        public IReadOnlyList<ConfigEntryBase> SharedEntries => _shared;

        internal bool Add(ConfigEntryBase entry)
        {
            if (entry == null || _shared.Contains(entry)) return false;
            _shared.Add(entry);
            return true;
        }
    }

    public static class KyNetwork
    {
        private static readonly Dictionary<string, ConfigSync> Registered = new Dictionary<string, ConfigSync>();

        public static ConfigSync Register(string guid, string name, string version, KyNetworkLevel level)
        {
            if (guid != null && Registered.TryGetValue(guid, out ConfigSync known)) return known;
            ConfigSync sync = new ConfigSync(guid, name, version, level);
            if (guid != null) Registered[guid] = sync;
            return sync;
        }

        public static ConfigEntry<T> Share<T>(ConfigSync sync, ConfigEntry<T> entry)
        {
            if (sync != null) sync.Add(entry);
            return entry;
        }

        public static int ShareAdminOnly(ConfigSync sync, ConfigFile config)
        {
            if (sync == null || config == null) return 0;
            int n = 0;
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in config)
            {
                if (!IsAdminOnly(kv.Value)) continue;
                sync.Add(kv.Value);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Stand-in only: one line per registration ("guid name version: required on every player |
        /// optional, N setting(s) decided by the server") and one per shared entry ("  [Section] Key").
        /// </summary>
        public static string Describe()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (ConfigSync s in Registered.Values)
            {
                sb.Append(s.Guid).Append(' ').Append(s.Name).Append(' ').Append(s.CurrentVersion)
                  .Append(s.ModRequired ? ": required on every player, " : ": optional, ")
                  .Append(s.SharedEntries.Count).Append(" setting(s) decided by the server\n");
                foreach (ConfigEntryBase e in s.SharedEntries)
                    sb.Append("  [").Append(e.Definition.Section).Append("] ").Append(e.Definition.Key).Append('\n');
            }
            return sb.ToString();
        }

        private static bool IsAdminOnly(ConfigEntryBase entry)
        {
            object[] tags = entry != null && entry.Description != null ? entry.Description.Tags : null;
            if (tags == null) return false;
            foreach (object tag in tags)
            {
                if (tag == null) continue;
                Type t = tag.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo f = t.GetField("IsAdminOnly", flags);
                object v = f != null ? f.GetValue(tag) : t.GetProperty("IsAdminOnly", flags)?.GetValue(tag, null);
                if (v is bool b && b) return true;
            }
            return false;
        }
    }
}
