// Stand-in for BepInEx (the mod loader): plugins and their chainloader, config files and log
// sources, doing that work for real in one process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; MinimumVersion = new Version(MinimumDependencyVersion); }
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// A mutable field holding a path relative to the working directory; in BepInEx it is a
        /// read-only property giving a full path under the BepInEx root folder.
        /// </summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    /// <summary>A plugin: its log source is named after it, its settings are in CONFIG/GUID.cfg.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        internal static GameObject ManagerObject;
        private static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>
        /// Loads each plugin among the types that is not loaded yet, its dependencies first, on one
        /// manager object; a plugin whose dependency is missing or older is not loaded.
        /// </summary>
        public static void Load(IEnumerable<Type> types)
        {
            List<Type> plugins = types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            HashSet<Type> seen = new();
            foreach (Type type in plugins) Load(type, plugins, seen);
        }

        private static void Load(Type type, List<Type> plugins, HashSet<Type> seen)
        {
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            if (!seen.Add(type) || PluginInfos.ContainsKey(meta.GUID)) return;
            List<BepInDependency> dependencies = type.GetCustomAttributes<BepInDependency>().ToList();
            foreach (BepInDependency d in dependencies)
                foreach (Type t in plugins.Where(p => p.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)) Load(t, plugins, seen);
            BepInDependency missing = dependencies.FirstOrDefault(d => !PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo i) || i.Metadata.Version < d.MinimumVersion);
            if (missing != null)
            {
                Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it needs [{missing.DependencyGUID}] {missing.MinimumVersion} or newer");
                return;
            }
            PluginInfo info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A settings file: each entry is read from it when it holds the key, and it is written back with every entry.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> stored;

        public ConfigFile(string configPath) { path = configPath; stored = Read(configPath); }

        public IEnumerable<ConfigEntryBase> Values => entries;
        public ConfigEntryBase this[string section, string key] => entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (this[section, key] is ConfigEntry<T> old) return old;
            ConfigEntry<T> entry = new(this, section, key, defaultValue, configDescription);
            if (stored.TryGetValue((section, key), out string text))
                try { entry.Load(text); } catch (Exception e) when (e is FormatException or ArgumentException) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // No file header is written, and entries get no setting-type or acceptable-value
            // lines, both of which the BepInEx ConfigFile writes; each entry has only its
            // description, default and value.
            StringBuilder text = new();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase e in section)
                    text.Append("\n## ").Append(e.Description.Description).Append("\n# Default value: ").Append(ConfigEntryBase.Format(e.DefaultValue))
                        .Append('\n').Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                text.Append('\n');
            }
            File.WriteAllText(path, text.ToString());
        }

        /// <summary>The values that a settings file holds, by section and key.</summary>
        internal static Dictionary<(string, string), string> Read(string file)
        {
            Dictionary<(string, string), string> values = new();
            string section = "";
            if (File.Exists(file))
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && line.IndexOf('=') is int i and > 0) values[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
                }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public void SetSerializedValue(string value) => BoxedValue = Parse(value, DefaultValue.GetType());
        public string GetSerializedValue() => Format(BoxedValue);

        internal static object Parse(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T current;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            this.file = file;
            current = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>Setting it keeps it in range, saves the file and raises SettingChanged when it changes.</summary>
        public T Value
        {
            get => current;
            set
            {
                value = Clamp(value);
                if (Equals(current, value)) return;
                current = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(string text) => current = Clamp((T)Parse(text, typeof(T)));

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        /// <summary>
        /// Any pair is accepted; BepInEx throws an ArgumentException when the minimum is not below
        /// the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }
}

namespace BepInEx.Logging
{
    /// <summary>Each line goes to standard output as BepInEx prints it.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Printed straight to standard output; in BepInEx a log source only raises events, and the
        /// registered listeners decide where lines go.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
    }
}
