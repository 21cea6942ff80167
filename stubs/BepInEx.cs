// Stand-in for the BepInEx plug-in loader: BaseUnityPlugin gets its logger and a ConfigFile at
// BepInEx/config/<GUID>.cfg, as the chainloader gives it; ConfigFile binds entries, saves them to
// and reloads them from a real text file; KeyboardShortcut reads the stand-in Input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped here, so nothing records the dependency or orders loading.
        /// BepInEx keeps the GUID and flags, and its chainloader uses them to set load order and to
        /// skip plug-ins whose hard dependencies are missing.
        /// </summary>
        public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; } = string.Empty;
    }

    public static class Paths
    {
        /// <summary>The game's BepInEx folder; the stand-in takes WSM_BEPINEX_ROOT or ./BepInEx.</summary>
        public static string BepInExRootPath { get; set; } =
            Environment.GetEnvironmentVariable("WSM_BEPINEX_ROOT") ?? Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null) throw new InvalidOperationException("A plug-in class needs a BepInPlugin attribute.");
            Logger = new Logging.ManualLogSource(metadata.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's enum also has None = 0 and All = 63, while this one has only the six single
    /// levels.
    /// </summary>
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public static readonly List<string> Lines = new List<string>();
        public static bool WriteToConsole { get; set; } = true;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + "\t:" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            // Lines go only to the static Lines list and the console, and Debug never reaches the
            // console because 32 > 16. BepInEx instead raises an event on the source that its log
            // listeners handle.
            if (WriteToConsole && level <= LogLevel.Info) Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public Type SettingType { get; internal set; }
        internal ConfigFile File;
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value) => BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                // Unlike BepInEx, no acceptable-value range clamps the value before this
                // comparison, since ConfigDescription here carries no AcceptableValues.
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                File.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void SetWithoutNotify(T value) => _value = value;
    }

    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// BepInEx rejects sections and keys that hold characters such as '=' or line breaks, but
        /// no such check is made here.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// BepInEx's ConfigDescription also takes an acceptable-value range and tags, and this one
        /// takes only the text.
        /// </summary>
        public ConfigDescription(string description) { Description = description; }
    }

    /// <summary>A .cfg file of [Section] blocks with "Key = Value" lines and "## description" comments.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase existing = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>
            {
                Definition = new ConfigDefinition(section, key),
                Description = configDescription?.Description ?? string.Empty,
                DefaultValue = defaultValue,
                SettingType = typeof(T),
                File = this,
            };
            entry.SetWithoutNotify(defaultValue);
            if (_orphans.TryGetValue((section, key), out string stored))
            {
                try { entry.SetWithoutNotify((T)TomlTypeConverter.ConvertToValue(stored, typeof(T))); }
                catch (Exception) { }
                _orphans.Remove((section, key));
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// BepInEx also raises the ConfigFile.SettingChanged event here, but this class has no such
        /// event and only saves.
        /// </summary>
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            _orphans.Clear();
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
                ConfigEntryBase entry = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry == null) { _orphans[(section, key)] = value; continue; }
                bool saving = SaveOnConfigSet;
                SaveOnConfigSet = false;
                try { entry.SetSerializedValue(value); }
                catch (Exception) { }
                finally { SaveOnConfigSet = saving; }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var text = new StringBuilder();
            var lines = _entries.Select(e => (e.Definition.Section, e.Definition.Key, Value: e.GetSerializedValue(), e.Description, Default: TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)))
                .Concat(_orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Value: o.Value, Description: (string)null, Default: (string)null)));
            // BepInEx also writes a plug-in header, plus "# Setting type:" and acceptable-value
            // lines for each entry. Here only the description and the default value go above each
            // key.
            foreach (var group in lines.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var line in group)
                {
                    if (!string.IsNullOrEmpty(line.Description)) text.Append("## ").Append(line.Description.Replace("\n", "\n## ")).Append('\n');
                    if (line.Default != null) text.Append("# Default value: ").Append(line.Default).Append('\n');
                    text.Append(line.Key).Append(" = ").Append(line.Value).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    internal static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return string.Empty;
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            if (value is KeyboardShortcut shortcut) return shortcut.Serialize();
            return value.ToString();
        }

        public static object ConvertToValue(string text, Type type)
        {
            // Strings are read and written as they stand, while BepInEx escapes backslashes and
            // control characters such as line breaks when saving and unescapes them when loading.
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => k)).ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>Down in the frame its main key is pressed while exactly its modifiers are held.</summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            KeyCode[] modifiers = Modifiers.ToArray();
            KeyCode main = MainKey;
            return modifiers.All(Input.GetKey) &&
                   !Input.Held.Any(k => k != main && IsModifier(k) && !modifiers.Contains(k));
        }

        private static bool IsModifier(KeyCode k) => k >= KeyCode.RightShift && k <= KeyCode.LeftAlt;

        public string Serialize() => MainKey == KeyCode.None ? string.Empty : string.Join(" + ", _keys);

        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] parts = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim())).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (Exception) { return Empty; }
        }

        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Select(k => k.ToString()).Concat(new[] { MainKey.ToString() }));
        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
