// Stand-in for the parts of BepInEx, the game's plug-in loader, that the plug-in calls: its
// attributes, the plug-in base class, a console logger and a read-only settings file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        /// <summary>
        /// The Version argument is dropped here, whereas BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored here, whereas BepInEx records them and uses them to order
        /// plug-in loading.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected readonly ManualLogSource Logger;
        protected readonly ConfigFile Config;

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) { _sourceName = sourceName; }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _sourceName + "] " + data);

        public void LogWarning(object data) => Console.WriteLine("[Warning:" + _sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        // Reads "Key = value" lines under "[Section]" headers; the file is never written.
        public ConfigFile(string configPath)
        {
            var section = "";
            foreach (var line in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0])
            {
                var equals = line.IndexOf('=');
                if (line.Trim().StartsWith("[")) section = line.Trim().Trim('[', ']');
                else if (equals > 0 && line[0] != '#') _values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            object value = _values.TryGetValue(section + "." + key, out var text)
                ? Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            return new ConfigEntry<T> { Value = (T)(configDescription.AcceptableValues?.Clamp(value) ?? value) };
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// The setter is internal here, whereas BepInEx's ConfigEntry has a public setter that also
        /// clamps to the acceptable values.
        /// </summary>
        public T Value { get; internal set; }
    }

    public class ConfigDescription
    {
        internal readonly AcceptableValueBase AcceptableValues;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue, _maxValue;

        public AcceptableValueRange(T minValue, T maxValue) { _minValue = minValue; _maxValue = maxValue; }

        internal override object Clamp(object value) =>
            _minValue.CompareTo(value) > 0 ? _minValue : _maxValue.CompareTo(value) < 0 ? _maxValue : value;
    }
}
