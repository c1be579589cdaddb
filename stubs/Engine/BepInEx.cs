// Stand-in for the mod loader (BepInEx 5): plug-in attributes, chainloader, config file and console log. Not the real loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version stays the string as given here, whereas BepInEx parses it into a
        /// System.Version.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public string MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { this.DependencyGUID = DependencyGUID; MinimumVersion = MinimumDependencyVersion; }
    }

    public static class Paths
    {
        static string root;
        /// <summary>Host-side settable; defaults to &lt;current directory&gt;/BepInEx.</summary>
        public static string BepInExRootPath { get => root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); set => root = value; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin]");
            Info = new PluginInfo { Metadata = meta, Instance = this };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static UnityEngine.GameObject manager;
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>Host-side: adds every [BepInPlugin] class of the assemblies to the kept manager object (so Awake runs).</summary>
        public static List<PluginInfo> LoadPlugins(params Assembly[] assemblies)
        {
            var loaded = new List<PluginInfo>();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                if (PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning("Skipping [" + meta.Name + "]: a plug-in with GUID " + meta.GUID + " is already loaded"); continue; }
                if (manager == null) { manager = new UnityEngine.GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager); }
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                PluginInfos[meta.GUID] = plugin.Info;
                loaded.Add(plugin.Info);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract Type SettingType { get; }
        internal abstract object Boxed { get; set; }
        internal abstract object BoxedDefault { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T defaultValue) { this.file = file; DefaultValue = value = defaultValue; }
        public T DefaultValue { get; }
        public override Type SettingType => typeof(T);
        /// <summary>
        /// This stub saves the whole file on every assignment, even of an unchanged value. BepInEx
        /// skips unchanged values, raises SettingChanged, and saves only when SaveOnConfigSet is
        /// on.
        /// </summary>
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal override object Boxed { get => value; set => this.value = (T)value; }
        internal override object BoxedDefault => DefaultValue;
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file, including keys no plug-in has bound (kept when the file is written back).
        readonly Dictionary<(string, string), string> raw = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, BepInPlugin ownerMetadata = null) { ConfigFilePath = configPath; owner = ownerMetadata; Read(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            // Any T is accepted here, and text that cannot be converted leaves the default.
            // BepInEx throws from Bind for types its TOML converter cannot handle.
            if (raw.TryGetValue((section, key), out var text) && TryParse(text, typeof(T), out var parsed)) entry.Boxed = parsed;
            entries.Add((section, key), entry);
            Save();
            return entry;
        }

        void Read()
        {
            raw.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) raw[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            foreach (var e in entries) raw[e.Key] = Format(e.Value.Boxed);
            var lines = new List<string>();
            if (owner != null) { lines.Add("## Settings file was created by plugin " + owner.Name + " v" + owner.Version); lines.Add("## Plugin GUID: " + owner.GUID); lines.Add(""); }
            foreach (var group in raw.Keys.GroupBy(k => k.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + group.Key + "]"); lines.Add("");
                foreach (var k in group.OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    if (entries.TryGetValue(k, out var e))
                    {
                        if (!string.IsNullOrEmpty(e.Description)) lines.Add("## " + e.Description);
                        lines.Add("# Setting type: " + e.SettingType.Name);
                        lines.Add("# Default value: " + Format(e.BoxedDefault));
                    }
                    lines.Add(k.Item2 + " = " + raw[k]); lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        static string Format(object value) => value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        static bool TryParse(string text, Type type, out object value)
        {
            try
            {
                value = type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException) { value = null; return false; }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands each entry to its registered log
        /// listeners.
        /// </summary>
        void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}
