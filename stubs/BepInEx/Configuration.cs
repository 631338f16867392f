// Stand-in for the loader's config (BepInEx.Configuration): settings bound by section and key, kept in
// a .cfg text file ("[Section]", "# comment" lines, "Key = value"). The file is read when a setting is
// bound, so a hand-edited value is taken, and written when one changes, so a saved value lasts.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        // every "Key = value" of the file, bound or not, in file order; bound settings add theirs
        private readonly Dictionary<(string, string), string> _values = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath)) { if (saveOnInit) Save(); return; }
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_values.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            _entries[(section, key)] = entry;
            Changed(section, key, entry.GetSerializedValue());
            return entry;
        }

        internal void Changed(string section, string key, string text)
        {
            _values[(section, key)] = text;
            Save();
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _values.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var ((s, key), value) in _values)
                {
                    if (s != section) continue;
                    if (_entries.TryGetValue((s, key), out var entry))
                        foreach (var comment in entry.Comments()) sb.Append("# ").AppendLine(comment);
                    sb.Append(key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDescription Description { get; protected init; }
        internal abstract string GetSerializedValue();
        internal abstract void SetSerializedValue(string text);
        internal abstract IEnumerable<string> Comments();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private readonly string _section, _key;
        private T _value;

        public T DefaultValue { get; }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            (_file, _section, _key, Description, DefaultValue) = (file, section, key, description, defaultValue);
            _value = Clamp(defaultValue);
        }

        /// <summary>Setting a different value (clamped to the acceptable range) rewrites the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Changed(_section, _key, GetSerializedValue());
            }
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        internal override string GetSerializedValue() => Text(_value);

        // a value that does not parse keeps the current one, as the loader does, with a warning
        internal override void SetSerializedValue(string text)
        {
            try
            {
                object v = typeof(T) == typeof(string) ? text
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                if (typeof(T).IsEnum && !Enum.IsDefined(typeof(T), v)) throw new FormatException("not a member of " + typeof(T).Name);
                _value = Clamp((T)v);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
            {
                Console.Out.WriteLine($"[Warning:BepInEx] {_section}.{_key}: '{text}' is not a {typeof(T).Name} ({e.Message}); using {Text(_value)}");
            }
        }

        /// <summary>
        /// Description lines are written under "# " here, while BepInEx writes them under "## " and
        /// adds a "# Setting type:" line before the default value, so the comments in a file saved
        /// by this stub differ from the ones the loader writes.
        /// </summary>
        internal override IEnumerable<string> Comments()
        {
            foreach (var line in Description.Description.Split('\n')) if (line.Trim().Length > 0) yield return line.Trim();
            yield return "Default value: " + Text(DefaultValue);
            if (Description.AcceptableValues != null) yield return Description.AcceptableValues.ToDescriptionString();
            else if (typeof(T).IsEnum) yield return "Acceptable values: " + string.Join(", ", Enum.GetNames(typeof(T)));
        }

        private static string Text(T value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// A null description becomes an empty string in this stub, unlike BepInEx, which throws
        /// ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
            => (Description, AcceptableValues) = (description ?? "", acceptableValues);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// The bounds are not checked in this stub, unlike BepInEx, which throws ArgumentException
        /// when minValue is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString()
            => FormattableString.Invariant($"Acceptable value range: From {MinValue} to {MaxValue}");
    }
}
