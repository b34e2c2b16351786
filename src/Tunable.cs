/*
 * Holds a named setting in a section, with a current value that starts equal to a fixed default
 * kept for Reset. Assigning Value logs the change and raises SettingChanged only when the new
 * value differs, so resetting an unchanged setting stays silent. SetFromConfigOf only sets
 * External and logs, then returns the same instance for chaining.
 */
using KydlCore.Common;

namespace DrainTarPit {
    public sealed class Tunable<T>
    {
        private readonly T _fixed;
        private T _value;

        public string Name { get; }
        public string Section { get; }
        public string Description { get; }
        public T Default => _fixed;
        public bool External { get; private set; }

        public Tunable(string section, string name, T value, string description = "")
        {
            Section = section;
            Name = name;
            Description = description ?? "";
            _fixed = value;
            _value = value;
        }

        public Tunable(string section, string name, T value, T min, T max, string description = "")
            : this(section, name, value, description)
        {
        }

        public Tunable<T> SetFromConfigOf(string mod)
        {
            External = true;
            ModLog.Verbose($"Tunable: {Section}.{Name} is set from the config of {mod}");
            return this;
        }

        public T Value {
            get => _value;
            set {
                // The static object.Equals treats two nulls as equal, so assigning null over null
                // is a no-op.
                if (Equals(_value, value)) return;
                T old = _value;
                _value = value;
                ModLog.Verbose($"Tunable: {Section}.{Name} = {value} (was {old}, fixed value {_fixed})");
                // Raised after the field is updated, so handlers that read Value see the new
                // value.
                SettingChanged?.Invoke(this, System.EventArgs.Empty);
            }
        }

        // Resets the value to its fixed one; returns the new value
        public T Reset()
        {
            Value = _fixed;
            return _value;
        }

        public event System.EventHandler SettingChanged;
        public override string ToString() => $"{Section}.{Name} = {_value}";
    }
}
