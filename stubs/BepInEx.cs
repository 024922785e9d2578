// Stand-in for BepInEx, the mod loader: plugin attributes and paths, the log, and the plugin's
// .cfg file in BepInEx's format. Loading plugins is the host's part (see example/).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Imitates BepInEx's plugin attributes, paths, log and config file. BepInPlugin keeps only the
    /// GUID, dropping the name and version BepInEx stores, and BaseUnityPlugin reads that GUID by
    /// reflection to make its ConfigFile at Paths.ConfigPath/&lt;GUID&gt;.cfg. A ConfigFile holds
    /// values read from the file as orphans until a Bind claims them. By default it rewrites the
    /// whole file each time a bound value changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }

        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public static class ThreadingHelper
    {
        // Runs each call at once, on the thread that makes it.
        public static ISynchronizeInvoke SynchronizingObject { get; } = new Immediate();

        /// <summary>
        /// BepInEx's own helper reports InvokeRequired when off Unity's main thread and queues such
        /// calls to run there.
        /// </summary>
        private class Immediate : ISynchronizeInvoke
        {
            public bool InvokeRequired => false;

            public IAsyncResult BeginInvoke(Delegate method, object[] args) => Task.FromResult(Invoke(method, args));

            public object EndInvoke(IAsyncResult result) => ((Task<object>)result).Result;

            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }
    }

    public class UnityInput
    {
        public static UnityInput Current { get; } = new UnityInput();

        public IEnumerable<KeyCode> SupportedKeyCodes => (KeyCode[])Enum.GetValues(typeof(KeyCode));
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Any section or key is accepted here, whereas BepInEx rejects ones holding characters such as
    /// '=', brackets or quotes.
    /// </summary>
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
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
        protected AcceptableValueBase(Type valueType)
        {
        }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    // A value outside the list becomes the list's first value.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty list is accepted here, and Clamp then throws on any invalid value; BepInEx
        /// throws in the constructor instead.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T item && AcceptableValues.Contains(item);

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        // A value that cannot be read leaves the setting as it is.
        public void SetSerializedValue(string value)
        {
            try
            {
                // Parses with the type's .NET TypeConverter rather than BepInEx's TOML converter.
                // A KeyboardShortcut, which has no converter here, therefore never reads back and
                // keeps its value.
                BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value);
            }
            catch (Exception exception)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Could not read '{value}' for {Definition.Key}: {exception.Message}");
            }
        }

        internal static string Serialize(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(_value, clamped)) return;
                _value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Read from the file but not bound: kept, and written back without a description.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly object _ioLock = new object();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            lock (_ioLock)
            {
                ConfigDefinition definition = new ConfigDefinition(section, key);
                if (_entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;

                ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphans.Remove(definition, out string value)) entry.SetSerializedValue(value);
                // BepInEx saves the file after binding when SaveOnConfigSet is on; binding here
                // writes nothing.
                return entry;
            }
        }

        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = "";
                foreach (string line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                    }
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int split = line.IndexOf('=');
                        _orphans[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                    }
                }

                foreach (ConfigEntryBase entry in _entries.Values)
                {
                    if (_orphans.Remove(entry.Definition, out string value)) entry.SetSerializedValue(value);
                }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                StringBuilder text = new StringBuilder();
                foreach (string section in _entries.Keys.Concat(_orphans.Keys).Select(definition => definition.Section).Distinct())
                {
                    text.Append('[').Append(section).AppendLine("]").AppendLine();
                    foreach (ConfigEntryBase entry in _entries.Values.Where(entry => entry.Definition.Section == section))
                    {
                        if (!string.IsNullOrEmpty(entry.Description.Description)) text.AppendLine("## " + entry.Description.Description);
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
                    }
                    foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(orphan => orphan.Key.Section == section && !_entries.ContainsKey(orphan.Key)))
                    {
                        text.AppendLine(orphan.Key.Key + " = " + orphan.Value).AppendLine();
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
