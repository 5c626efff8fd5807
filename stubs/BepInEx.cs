// Stand-in for BepInEx 5, the plug-in loader: plug-in metadata, a log that prints to the console,
// and config entries kept in a .cfg file under the program's folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx keeps it as the plug-in's
        /// Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are discarded here, so declaring a dependency has no effect in this stub,
        /// whereas BepInEx's Chainloader checks hard dependencies before loading a plug-in.
        /// </summary>
        public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo { }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    /// <summary>A plug-in's base: its Logger and its Config, named after its BepInPlugin attribute.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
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
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) => _source = source;
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of [Section] headers and "Key = value" lines, written whenever a value changes.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains('=') && !line.StartsWith("#"))
                    _stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice gives a second, separate entry here, where
            // BepInEx returns the entry already bound. The description is never written to the
            // file in this stub, unlike BepInEx.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            if (_stored.TryGetValue((section, key), out string saved)) entry.SetSerializedValue(saved);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            foreach (ConfigEntryBase e in _entries) _stored[(e.Section, e.Key)] = e.GetSerializedValue();
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _stored.GroupBy(s => s.Key.Item1).SelectMany(g =>
                new[] { $"[{g.Key}]" }.Concat(g.Select(s => $"{s.Key.Item2} = {s.Value}")).Append("")));
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        protected readonly ConfigFile File;

        protected ConfigEntryBase(ConfigFile file, string section, string key)
        {
            File = file;
            Section = section;
            Key = key;
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string value) => BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue)
            : base(file, section, key) => _value = defaultValue;

        public T Value
        {
            get => _value;
            set { _value = value; File.Save(); }
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
