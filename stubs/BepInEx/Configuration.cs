// Stand-in for BepInEx 5 configuration (BepInEx.Configuration): an in-memory ConfigFile with entries, acceptable values and change events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Section, Key);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped here, while BepInEx's ConfigDescription keeps them in a Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    // Out-of-range values are clamped to the nearest bound.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check is made that the minimum is below the maximum, whereas BepInEx's range throws
        /// an ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }
    }

    // A value outside the list is refused (Clamp leaves it invalid, so the entry keeps its old value).
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        /// <summary>
        /// An unlisted value comes back unchanged, so IsValid fails and Apply drops it. BepInEx's
        /// list instead clamps such a value to its first acceptable value.
        /// </summary>
        public override object Clamp(object value)
        {
            return value;
        }

        public override bool IsValid(object value)
        {
            return value is T typed && Array.IndexOf(AcceptableValues, typed) >= 0;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public abstract object BoxedValue { get; set; }

        // Parses text the way the config file holds it; text that does not parse is ignored with a warning.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = Parse(value ?? "", SettingType);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException || e is ArgumentException)
            {
                new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        public string GetSerializedValue()
        {
            object value = BoxedValue;
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text.Trim());
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text.Trim(), true);
            }
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set { Apply(value); }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Apply((T)value); }
        }

        private void Apply(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            if (acceptable != null)
            {
                object clamped = acceptable.Clamp(value);
                // An invalid result leaves the entry unchanged here, while BepInEx's entry stores
                // whatever Clamp returns without an IsValid check.
                if (!acceptable.IsValid(clamped))
                {
                    return;
                }
                value = (T)clamped;
            }
            if (EqualityComparer<T>.Default.Equals(_value, value))
            {
                return;
            }
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            // Nothing is written to disk, whereas BepInEx's ConfigFile saves after each change
            // when SaveOnConfigSet is on.
            ConfigFile.OnSettingChanged(this);
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys
        {
            get { return _order.AsReadOnly(); }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { return _entries[key]; }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Binding the same section and key again returns the existing entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return existing as ConfigEntry<T> ?? throw new ArgumentException($"{definition} is already bound as {existing.SettingType.Name}.");
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(definition, entry);
            _order.Add(definition);
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            foreach (ConfigDefinition definition in _order)
            {
                yield return new KeyValuePair<ConfigDefinition, ConfigEntryBase>(definition, _entries[definition]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
