// Stand-in for the BepInEx mod loader: config entries, descriptions and value ranges.
using System;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> : IConfigEntry
    {
        private readonly string _section;
        private readonly string _key;
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
        {
            _section = section;
            _key = key;
            Description = description;
            DefaultValue = defaultValue;
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T DefaultValue { get; }
        public ConfigDescription Description { get; }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(_value, clamped))
                    return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        string IConfigEntry.Section => _section;

        void IConfigEntry.WriteTo(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.AppendLine("## " + Description.Description);
            sb.AppendLine("# Setting type: " + typeof(T).Name);
            sb.AppendLine("# Default value: " + ConfigFile.Format(DefaultValue));
            if (Description.AcceptableValues != null)
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (typeof(T).IsEnum)
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(typeof(T))));
            sb.AppendLine(_key + " = " + ConfigFile.Format(_value));
        }

        private T Clamp(T value)
            => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx's AcceptableValueRange throws an ArgumentException when the minimum is not below
        /// the maximum; this stub stores any pair without checking.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
            => $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }
}
