/*
 * Repairs float and double settings written with a decimal comma. Capture snapshots the raw config
 * lines before BepInEx loads and rewrites the file. Apply runs after the entries are bound: it
 * walks that snapshot, tracks the current section header, and sets each matching bound entry to
 * the comma value read with a dot. The two calls must come in that order, and both turn any
 * exception into a warning.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using KydlCore.Common;
using DrainTarPit.Core;

namespace DrainTarPit
{
    // "[Hose] Length = 4,5" (a comma pasted from another language) is not a float, so BepInEx reads 4
    // and rewrites the line as 4.0. The old lines are read before the config loads; right after Bind,
    // any line whose value parses to a different number is fixed.
    internal static class ModSettingsCommaFix
    {
        /// <summary>
        /// Matches a whole header line such as "[Hose]". The name inside the brackets becomes the
        /// section for the lines that follow.
        /// </summary>
        static readonly Regex Section = new Regex(@"^\s*\[(?<s>[^\]]+)\]\s*$");
        /// <summary>
        /// Matches only a whole "key = digits,digits" line, with an optional minus. "Length = 4,5"
        /// gives k "Length" and v "4,5", while "1,2,3", a trailing comment or a key containing '#'
        /// do not match.
        /// </summary>
        static readonly Regex CommaNumber = new Regex(@"^\s*(?<k>[^=#]+?)\s*=\s*(?<v>-?\d+,\d+)\s*$");

        /// <summary>
        /// Returns null when there is no file yet or reading fails, which makes Apply do nothing.
        /// </summary>
        internal static string[] Capture(ConfigFile c)
        {
            try
            {
                string[] result = c != null && !string.IsNullOrEmpty(c.ConfigFilePath) && File.Exists(c.ConfigFilePath)
                    ? File.ReadAllLines(c.ConfigFilePath)
                    : null;
                if (RuleLog.IsOn()) ModLog.Verbose(
                    $"ModSettingsCommaFix.Capture: returns {result} (line 26)");
                return result;
            }
            catch (Exception e)
            {
                ModLog.Warn("Config comma check skipped: " + e.Message);
                return null;
            }
        }

        internal static void Apply(ConfigFile c, string[] lines)
        {
            try
            {
                if (c == null || lines == null)
                {
                    if (RuleLog.IsOn()) ModLog.Every("ModSettingsCommaFix.Apply:35", 2.0, $"ModSettingsCommaFix.Apply: returns (line 35) - inputs (c={c}, lines={lines})");
                    return;
                }
                string section = "";
                foreach (string line in lines)
                {
                    Match s = Section.Match(line);
                    if (s.Success) { section = s.Groups["s"].Value.Trim(); continue; }
                    Match kv = CommaNumber.Match(line);
                    if (!kv.Success) continue;
                    var def = new ConfigDefinition(section, kv.Groups["k"].Value);
                    // Keys that are not bound in this config are skipped, so stale lines stay
                    // untouched.
                    if (!c.ContainsKey(def)) continue;
                    ConfigEntryBase e = c[def];
                    if (e.SettingType != typeof(float) && e.SettingType != typeof(double)) continue;
                    if (!double.TryParse(kv.Groups["v"].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double want)) continue;
                    object before = e.BoxedValue;
                    // For example, v "4,5" becomes 4.5 and is stored as float 4.5f or double 4.5
                    // to match the entry's type.
                    e.BoxedValue = e.SettingType == typeof(float) ? (object)(float)want : (object)want;
                    ModLog.Warn("Config [" + section + "] " + def.Key + " = " + kv.Groups["v"].Value + ": a comma is read as the decimal point -> "
                                + Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture) + " (BepInEx had read " + Convert.ToString(before, CultureInfo.InvariantCulture)
                                + "). Please use a dot in the config file.");
                }
            }
            catch (Exception e)
            {
                ModLog.Warn("Config comma check skipped: " + e.Message);
            }
        }
    }
}
