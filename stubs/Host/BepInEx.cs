// Stand-in for the mod loader (plug-in base class and attributes, configuration files, logging),
// written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' configuration files; settable so the example and tests use their own.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"), "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // When the BepInPlugin attribute is missing, this stub falls back to the type's full
            // name for the file and its short name for the log. BepInEx's BaseUnityPlugin
            // constructor throws in that case instead.
            string guid = meta?.GUID ?? GetType().FullName;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, meta);
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Unlike BepInEx's LogLevel, this enum has no All member.
    /// </summary>
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    /// <summary>Writes each line to the console as the loader's console does: "[Info   :Source] text".</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>
        /// This stub writes straight to the console. BepInEx's ManualLogSource raises a log event,
        /// and its listeners, such as the console and disk logs, write it out. Only the warning and
        /// info shortcuts exist here, without LogError, LogMessage, LogDebug or LogFatal.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, string description) { ConfigFile = file; Section = section; Key = key; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        internal abstract string DefaultText { get; }

        internal string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        internal void SetSerializedValue(string text)
        {
            try { BoxedValue = ConfigFile.Read(text, SettingType); }
            catch (Exception) { Console.WriteLine($"[Warning:  BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Reason: bad value \"{text}\""); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public T DefaultValue { get; }

        /// <summary>Setting a different value writes the file (the loader saves on every change).</summary>
        public T Value
        {
            get => value;
            set
            {
                // Setting a value in this stub neither raises a SettingChanged event nor clamps to
                // acceptable values, both of which BepInEx's ConfigEntry does.
                if (Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override string DefaultText => ConfigFile.Write(DefaultValue);
    }

    /// <summary>A plug-in's .cfg file: sections of "key = value" lines, read when a setting is bound.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Only entries of the same type are searched, so binding an existing section and key
            // with another type adds a second entry in this stub. BepInEx rejects such a bind.
            ConfigEntry<T> existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (stored.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            SaveOnConfigSet = save;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            stored.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            foreach (ConfigEntryBase entry in entries)
                if (stored.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetSerializedValue(text);
            SaveOnConfigSet = save;
        }

        public void Save()
        {
            foreach (ConfigEntryBase entry in entries) stored[(entry.Section, entry.Key)] = entry.GetSerializedValue();
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                text.AppendLine($"## Plugin GUID: {owner.GUID}");
                text.AppendLine();
            }
            foreach (var group in stored.Keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]");
                text.AppendLine();
                foreach (var key in group)
                {
                    ConfigEntryBase entry = entries.FirstOrDefault(e => e.Section == key.Item1 && e.Key == key.Item2);
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description)) text.AppendLine("## " + entry.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + entry.DefaultText);
                    }
                    text.AppendLine(key.Item2 + " = " + stored[key]);
                    text.AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case string s: return Escape(s);
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return Escape(value.ToString());
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { sb.Append(s[i]); continue; }
                char next = s[++i];
                sb.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return sb.ToString();
        }
    }
}
