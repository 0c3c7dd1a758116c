// Stand-in for BepInEx (plug-in base, config file, log): plain replacement so the plug-in runs without the game's loader.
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
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // The config file lives at BepInEx/config/<GUID>.cfg under the working folder.
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("Plugin " + GetType().Name + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            // BepInEx places this file under its own config folder (Paths.ConfigPath), not under
            // the working folder.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigFile Owner;
        internal string Section, Key, Description;
        internal abstract void Set(object v);
        internal abstract Type SettingType { get; }
        internal abstract object Boxed { get; }
        internal abstract object BoxedDefault { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T DefaultValue { get; internal set; }

        // Setting a new value saves the file, as BepInEx does.
        public T Value
        {
            get => value;
            set
            {
                // Unlike BepInEx, setting a value here applies no acceptable-value clamp and
                // raises no SettingChanged event.
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                Owner.Save();
            }
        }

        internal override void Set(object v) => value = (T)v;
        internal override Type SettingType => typeof(T);
        internal override object Boxed => value;
        internal override object BoxedDefault => DefaultValue;
    }

    public class ConfigFile
    {
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> raw = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            Reload();
            if (saveOnInit) Save();
        }

        // Reads "[Section]" headers and "Key = value" lines; '#' lines are comments.
        public void Reload()
        {
            raw.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var l in File.ReadAllLines(ConfigFilePath).Select(x => x.Trim()))
            {
                if (l.Length == 0 || l.StartsWith("#")) continue;
                if (l.StartsWith("[") && l.EndsWith("]")) { section = l.Substring(1, l.Length - 2).Trim(); continue; }
                int eq = l.IndexOf('=');
                if (eq > 0) raw[(section, l.Substring(0, eq).Trim())] = l.Substring(eq + 1).Trim();
            }
            foreach (var e in entries)
                if (raw.TryGetValue((e.Section, e.Key), out var s)) Read(e, s);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // A key already bound with a different type gets a second entry in this stub. BepInEx
            // instead casts the existing entry, which throws.
            if (entries.FirstOrDefault(x => x.Section == section && x.Key == key) is ConfigEntry<T> bound) return bound;
            var e = new ConfigEntry<T> { Owner = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            e.Set(defaultValue);
            entries.Add(e);
            // BepInEx saves after every new bind while SaveOnConfigSet is on, which is its
            // default, even when the file already holds the key. Here only a key missing from the
            // file triggers a save.
            if (raw.TryGetValue((section, key), out var s)) Read(e, s);
            else Save();
            return e;
        }

        private static void Read(ConfigEntryBase e, string s)
        {
            try
            {
                var t = e.SettingType;
                e.Set(t == typeof(string) ? s : t.IsEnum ? Enum.Parse(t, s, true) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{e.Section}.{e.Key}\" could not be parsed and will be ignored: {s}");
            }
        }

        private static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        // Writes every bound entry with its description, type and default, and keeps unbound ones.
        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
                sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
            var keys = entries.Select(e => (e.Section, e.Key)).Concat(raw.Keys).Distinct()
                .OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal);
            string section = null;
            foreach (var (sec, key) in keys)
            {
                if (sec != section) { sb.Append($"[{sec}]\n\n"); section = sec; }
                var e = entries.FirstOrDefault(x => x.Section == sec && x.Key == key);
                if (e == null) { sb.Append($"{key} = {raw[(sec, key)]}\n\n"); continue; }
                if (!string.IsNullOrEmpty(e.Description))
                    foreach (var line in e.Description.Split('\n')) sb.Append($"## {line.TrimEnd('\r')}\n");
                sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {Format(e.BoxedDefault)}\n{key} = {Format(e.Boxed)}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
            foreach (var e in entries) raw[(e.Section, e.Key)] = Format(e.Boxed);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Every line logged by any source: level ("Info", "Warning", "Error"), source name, text.
        public static event Action<string, string, string> Logged;
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string text = data?.ToString() ?? "";
            // BepInEx's ManualLogSource writes nothing itself and has no static Logged event; it
            // hands each line to its registered log listeners. This stub prints straight to the
            // console and raises the event.
            Console.WriteLine($"[{level,-7}:{SourceName}] {text}");
            Logged?.Invoke(level, SourceName, text);
        }
    }
}
