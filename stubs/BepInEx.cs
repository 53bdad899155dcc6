// Stand-in for the loader (BepInEx 5): settings from BepInEx/config/<guid>.cfg, logs to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute { public readonly string GUID = GUID, Name = Name; }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            (Logger, Config) = (new(info.Name), new(Path.Combine("BepInEx", "config", info.GUID + ".cfg")));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<string, string> saved = new();
        public event EventHandler SettingChanged;
        internal void Changed() => SettingChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Only reads the file; unlike BepInEx, which writes every bound setting back to it,
        /// nothing is saved here.
        /// </summary>
        public ConfigFile(string path)
        {
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Split('=') is [var key, var value]) saved[section + "." + key.Trim()] = value.Trim();
        }

        /// <summary>
        /// Makes a new entry on every call, where BepInEx returns the one already bound to that
        /// section and key; the description text is ignored.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) => new(this, configDescription.AcceptableValues,
            saved.TryGetValue(section + "." + key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    // A change is told to the file's SettingChanged.
    public class ConfigEntry<T>(ConfigFile file, AcceptableValueBase range, T boundValue)
    {
        T value = (T)(range?.Clamp(boundValue) ?? boundValue);

        public T Value
        {
            get => value;
            set { var old = this.value; this.value = (T)(range?.Clamp(value) ?? value); if (!Equals(old, this.value)) file.Changed(); }
        }
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { public readonly AcceptableValueBase AcceptableValues = acceptableValues; }
    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}
