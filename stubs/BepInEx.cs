// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Bootstrap,
// BepInEx.Logging): plugin base class, the .cfg settings file, the console logger, paths and the
// list of loaded plugins, which the host fills as it loads them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; } = "";
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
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
    public sealed class ManualLogSource
    {
        readonly string source;
        internal ManualLogSource(string source) { this.source = source; }
        void Log(string level, object data) => Logger.Listener($"[{level,-7}:{source}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    public static class Logger
    {
        // Where log lines go; the console unless the host says otherwise.
        public static Action<string> Listener { get; set; } = Console.WriteLine;
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string section, key;
        internal ConfigDescription description;
        internal object defaultValue;
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        /// <summary>
        /// Setting Value here only clamps and stores it; in BepInEx a change raises SettingChanged
        /// and, with SaveOnConfigSet on by default, rewrites the .cfg file, while this stub writes
        /// only from Bind or an explicit Save.
        /// </summary>
        public T Value { get => value; set => this.value = description.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value); }
        internal override object Boxed { get => value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        /// <summary>
        /// Keys read from the file that no Bind claims are dropped on the next Save in this stub,
        /// while BepInEx keeps them as orphaned entries and writes them back.
        /// </summary>
        readonly Dictionary<string, string> written = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            path = configPath;
            owner = ownerMetadata;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    written[section + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key again adds a second entry here, which Save writes
            // twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { section = section, key = key, description = description, defaultValue = defaultValue };
            entry.Value = defaultValue;
            if (written.TryGetValue(section + "/" + key, out string text))
            {
                try { entry.Value = (T)Read(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        static object Read(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            text.AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            foreach (IGrouping<string, ConfigEntryBase> group in entries.GroupBy(e => e.section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (ConfigEntryBase e in group.OrderBy(e => e.key, StringComparer.Ordinal))
                {
                    text.AppendLine("## " + e.description.Description);
                    text.AppendLine("# Setting type: " + e.defaultValue.GetType().Name);
                    text.AppendLine("# Default value: " + Write(e.defaultValue));
                    if (e.description.AcceptableValues != null) text.AppendLine(e.description.AcceptableValues.Describe());
                    if (e.defaultValue is Enum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.defaultValue.GetType())));
                    text.AppendLine(e.key + " = " + Write(e.Boxed)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }
}
