/*
 * Stand-in for KydlCore's text table (KydlCore.Common.Loc), from its callers: Register adds a
 * key-to-text table, T(key, args) returns the text with {0}, {1}... filled in (the key itself
 * when unknown), Token(key) returns the game's "$key" token. The registered words are also handed
 * to the game's Localization, so "$key" tokens localise in the game's own text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KydlCore.Common
{
    public static class Loc
    {
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>();

        public static void Register(IDictionary<string, string> words)
        {
            if (words == null) return;
            foreach (KeyValuePair<string, string> kv in words)
                if (!string.IsNullOrEmpty(kv.Key)) Words[kv.Key] = kv.Value ?? "";
            Localization loc = Localization.instance;
            if (loc == null) return;
            foreach (KeyValuePair<string, string> kv in words)
                if (!string.IsNullOrEmpty(kv.Key)) loc.AddWord(kv.Key, kv.Value ?? "");
        }

        public static string T(string key, params object[] args)
        {
            if (key == null) return "";
            string text = Words.TryGetValue(key, out string t) ? t : key;
            if (args == null || args.Length == 0) return text;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        public static string Token(string key) => "$" + key;
    }
}
