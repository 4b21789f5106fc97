// Stand-in for BepInEx, the plug-in loader: only what the mod, the example and the tests call. Settings
// live in memory; the log goes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().Name);
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string sourceName) => _source = sourceName;
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _source + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntryBase this[string section, string key] => _entries[section + "." + key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A repeat Bind here replaces the entry with a fresh default; BepInEx returns the
            // entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue);
            _entries[section + "." + key] = entry;
            return entry;
        }

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, new SettingChangedEventArgs());
    }

    public class SettingChangedEventArgs : EventArgs
    {
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>Sets the value from its text, as the configuration manager does.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public T Value
        {
            get => _value;
            // Fires on every set here; BepInEx skips SettingChanged when the new value equals the
            // old.
            set
            {
                _value = value;
                _file.OnSettingChanged();
            }
        }

        public override void SetSerializedValue(string value) =>
            Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), value) : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
    }
}
