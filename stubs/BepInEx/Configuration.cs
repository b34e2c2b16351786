/*
 * Stand-in for BepInEx.Configuration: a ConfigFile that really reads and writes its .cfg file
 * (sections, "## description", type / default / range comments, "Key = value" lines), binds typed
 * entries, keeps the lines no entry claims as orphaned entries, reloads from disk raising
 * SettingChanged for every changed entry, and saves on every set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // BepInEx throws ArgumentException for a section or key that has whitespace at its
            // start or end or holds characters such as '=', '[', ']' or a newline. This stub
            // instead trims the whitespace away and rejects no characters. A null section or key
            // fails here with a NullReferenceException from Trim, rather than BepInEx's
            // ArgumentNullException.
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ToText(MinValue) + " to " + TomlTypeConverter.ToText(MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues has a different type than the setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue);

        /// <summary>Reads the text of a value; text that does not convert leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            if (TomlTypeConverter.TryFromText(value.Trim(), SettingType, out object v))
                BoxedValue = v;
            else
                Logging.Logger.CreateLogSource("BepInEx").LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: not a " + SettingType.Name + "; Value: " + value);
        }

        protected T ClampValue<T>(T value)
        {
            AcceptableValueBase acc = Description.AcceptableValues;
            return acc != null ? (T)acc.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(StreamWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                w.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ToText(DefaultValue));
            // For an enum marked [Flags], BepInEx also writes a line saying that several values
            // can be set at once, separated by commas; this stub writes only the list of names.
            if (Description.AcceptableValues != null)
                w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = ClampValue(defaultValue);
            configFile.SettingChanged += (s, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(s, e); };
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value))
                    return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private readonly object _ioLock = new object();

        /// <summary>Values read from the file that no bound entry claims, as their raw text.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            _owner = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase have))
                    return (ConfigEntry<T>)have;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    entry.SetSerializedValue(text);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet)
                    Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: known keys set their entries, the rest are kept as orphans.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2)
                        continue;
                    var def = new ConfigDefinition(section, split[0]);
                    if (_entries.TryGetValue(def, out ConfigEntryBase entry))
                        entry.SetSerializedValue(split[1]);
                    else
                        OrphanedEntries[def] = split[1].Trim();
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every bound entry and every orphan, section by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (_owner != null)
                    {
                        w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                        w.WriteLine("## Plugin GUID: " + _owner.GUID);
                        w.WriteLine();
                    }
                    var all = _entries.Select(e => new { e.Key, entry = e.Value, text = (string)null })
                        .Concat(OrphanedEntries.Select(o => new { o.Key, entry = (ConfigEntryBase)null, text = o.Value }));
                    foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key))
                    {
                        w.WriteLine("[" + group.Key + "]");
                        foreach (var x in group)
                        {
                            w.WriteLine();
                            x.entry?.WriteDescription(w);
                            w.WriteLine(x.Key.Key + " = " + (x.entry != null ? x.entry.GetSerializedValue() : x.text));
                        }
                        w.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            if (SaveOnConfigSet)
                Save();
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changed));
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entries[key]; }
            set => throw new InvalidOperationException("Directly setting a config entry is not supported");
        }
        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return _entries.Keys.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (_ioLock) return _entries.Values.ToList(); } }
        public int Count { get { lock (_ioLock) return _entries.Count; } }
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return _entries.ContainsKey(key); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (_ioLock) return _entries.TryGetValue(key, out value); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (_ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).Contains(item); }
        public bool Remove(ConfigDefinition key) { lock (_ioLock) return _entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Remove(item.Key);
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Directly adding a config entry is not supported");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public void Clear() { lock (_ioLock) _entries.Clear(); }
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (_ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)_entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (_ioLock) return _entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Converts setting values to and from their text in the file.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// BepInEx also converts byte, sbyte, short, ushort, uint, ulong and decimal, among others.
        /// This stub accepts only enums, string, bool, int, long, float and double, so Bind throws
        /// ArgumentException for any other type.
        /// </summary>
        public static bool CanConvert(Type type)
            => type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(long)
               || type == typeof(float) || type == typeof(double);

        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                // BepInEx also escapes tabs, carriage returns and other control characters. This
                // stub escapes only backslash, newline and double quote, and TryFromText reverses
                // only those three.
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\"", "\\\"");
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryFromText(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) { value = text.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\"); return true; }
            if (type == typeof(bool)) { bool ok = bool.TryParse(text, out bool b); value = b; return ok; }
            if (type == typeof(int)) { bool ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i); value = i; return ok; }
            if (type == typeof(long)) { bool ok = long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l); value = l; return ok; }
            if (type == typeof(float)) { bool ok = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f); value = f; return ok; }
            if (type == typeof(double)) { bool ok = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d); value = d; return ok; }
            if (type.IsEnum)
            {
                try { value = Enum.Parse(type, text, true); return true; }
                catch (ArgumentException) { return false; }
            }
            return false;
        }
    }
}
