// Stand-in for the BepInEx mod loader: the plug-in base class, its attributes, the plug-in list,
// keyboard shortcuts and a config file that is really read and written as `Key = Value` lines
// under `[Section]`, with each description as `#` comments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// The Version argument is dropped in this stub, unlike BepInEx, which keeps it as the
    /// attribute's Version property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are ignored in this stub, so no dependency is checked, unlike BepInEx,
        /// whose loader uses them to order plug-ins and to skip one whose dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public sealed class ManualLogSource
    {
        private readonly string source;
        internal ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:" + source + "] " + data); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The loader's config folder; the host sets it.</summary>
        internal static string ConfigPath = "BepInEx/config";

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(ConfigPath, metadata.GUID + ".cfg"), false);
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

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        /// <summary>
        /// Only the main key is tested in this stub, unlike BepInEx, where a shortcut can also hold
        /// modifier keys that must be down too.
        /// </summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey); }
        public override string ToString() { return MainKey.ToString(); }
        public static KeyboardShortcut Deserialize(string text)
        { return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text.Split('+')[0].Trim(), true)); }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value)
        {
            var item = (T)value;
            return item.CompareTo(min) < 0 ? min : item.CompareTo(max) > 0 ? max : item;
        }
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] values;
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        public override object Clamp(object value) { return values.Contains((T)value) ? value : values[0]; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        { ConfigFile = file; Section = section; Key = key; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized()
        {
            object value = BoxedValue;
            return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>A value that does not parse leaves the setting as it is.</summary>
        internal void Deserialize(string text)
        {
            Type type = BoxedValue.GetType();
            try
            {
                BoxedValue = type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException || error is OverflowException)
            {
                Console.WriteLine("[Warning:BepInEx] " + Section + "." + Key + ": valor invalido '" + text + "'.");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) { value = defaultValue; }

        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, clamped)) { return; }
                this.value = clamped;
                if (ConfigFile.SaveOnConfigSet) { ConfigFile.Save(); }
            }
        }

        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public sealed class ConfigFile
    {
        internal readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file, by section and key, bound or not.</summary>
        private readonly Dictionary<Tuple<string, string>, string> values = new Dictionary<Tuple<string, string>, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) { Reload(); }
            else if (saveOnInit) { Save(); }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = Entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) { return (ConfigEntry<T>)existing; }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            string text;
            if (values.TryGetValue(Tuple.Create(section, key), out text)) { entry.Deserialize(text); }
            Entries.Add(entry);
            if (SaveOnConfigSet) { Save(); }
            return entry;
        }

        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            values.Clear();
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq < 0) { continue; }
                values[Tuple.Create(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var entry in Entries)
            {
                string text;
                if (values.TryGetValue(Tuple.Create(entry.Section, entry.Key), out text)) { entry.Deserialize(text); }
            }
            SaveOnConfigSet = save;
        }

        public void Save()
        {
            foreach (var entry in Entries) { values[Tuple.Create(entry.Section, entry.Key)] = entry.Serialized(); }
            var text = new StringBuilder();
            foreach (var section in values.GroupBy(v => v.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append("[").Append(section.Key).Append("]\n\n");
                foreach (var item in section)
                {
                    var entry = Entries.FirstOrDefault(e => e.Section == section.Key && e.Key == item.Key.Item2);
                    // Only the description is written above a key in this stub, unlike BepInEx,
                    // which also writes the setting's type, default value and acceptable values as
                    // comments.
                    if (entry != null && entry.Description.Description.Length > 0)
                    { text.Append("## ").Append(entry.Description.Description).Append('\n'); }
                    text.Append(item.Key.Item2).Append(" = ").Append(item.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
