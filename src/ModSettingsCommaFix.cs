/*
 * Repairs float and double config values written with a decimal comma. Capture returns the cfg
 * lines, or null when there is no file or it cannot be read. Apply, run after every entry is
 * bound, tracks the current section while scanning the lines and, for each bound float or double
 * key holding a comma number, stores that number with the comma read as a dot, then logs it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using KydlCore.Common;

namespace DrainTarPit
{
    /// <summary>A comma inside a number in our cfg is not read as the decimal point by BepInEx.
    /// Capture the file before BepInEx parses it, then set every float / double entry written with
    /// a decimal comma to the number that was meant and warn about it.</summary>
    internal static class ModSettingsCommaFix
    {
        /// <summary>
        /// Matches a header such as "[Drain]" and keeps the name inside the brackets.
        /// </summary>
        private static readonly Regex Section = new Regex(@"^\s*\[(?<s>[^\]]+)\]\s*$");
        /// <summary>
        /// Matches only digits, one comma and digits, with an optional minus, filling the whole
        /// value: "TiltStep = 22,5" gives TiltStep and 22,5, while "1,234,5", "2,5e3" or a trailing
        /// comment do not match.
        /// </summary>
        private static readonly Regex CommaNumber = new Regex(@"^\s*(?<k>[^=#]+?)\s*=\s*(?<v>-?\d+,\d+)\s*$");

        internal static string[] Capture(ConfigFile c)
        {
            try
            {
                if (c == null || string.IsNullOrEmpty(c.ConfigFilePath) || !File.Exists(c.ConfigFilePath)) return null;
                return File.ReadAllLines(c.ConfigFilePath);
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
                if (c == null || lines == null) return;

                string section = "";
                foreach (string line in lines)
                {
                    Match s = Section.Match(line);
                    if (s.Success) { section = s.Groups["s"].Value.Trim(); continue; }

                    Match kv = CommaNumber.Match(line);
                    if (!kv.Success) continue;

                    ConfigDefinition def = new ConfigDefinition(section, kv.Groups["k"].Value);
                    // Unbound keys are skipped, which is why Apply must run after the Bind calls.
                    if (!c.ContainsKey(def)) continue;

                    ConfigEntryBase row = c[def];
                    if (row.SettingType != typeof(float) && row.SettingType != typeof(double)) continue;

                    double v;
                    if (!double.TryParse(kv.Groups["v"].Value.Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;

                    object wrong = row.BoxedValue;
                    // Setting BoxedValue passes through the entry's range, so "VolumePerStroke =
                    // 2,5" parses to 2.5 but is stored and logged as 5.
                    row.BoxedValue = row.SettingType == typeof(float) ? (object)(float)v : (object)v;
                    ModLog.Warn("Config [" + section + "] " + def.Key + " = " + kv.Groups["v"].Value
                        + ": a comma is read as the decimal point -> " + Convert.ToString(row.BoxedValue, CultureInfo.InvariantCulture)
                        + " (BepInEx had read " + Convert.ToString(wrong, CultureInfo.InvariantCulture)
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
