// Stand-in for BepInEx, the mod loader: the plugin attribute, the plugin base, its logger and its config file.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, while BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info: {_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    // One "Section.Key = Value" line per setting.
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            foreach (var line in File.ReadAllLines(_path))
            {
                var parts = line.Split('=', 2);
                if (parts.Length == 2) _values[parts[0].Trim()] = parts[1].Trim();
            }
        }

        /// <summary>
        /// Unlike BepInEx, binding here writes nothing to disk and drops the description, so the
        /// file appears only once a Value is set.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = section + "." + key;
            var value = _values.TryGetValue(definition, out var text)
                ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)
                : defaultValue;
            return new ConfigEntry<T>(this, definition, value);
        }

        internal void Save(string definition, object value)
        {
            _values[definition] = value.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, _values.Select(pair => pair.Key + " = " + pair.Value));
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _definition;
        private T _value;

        internal ConfigEntry(ConfigFile file, string definition, T value)
        {
            _file = file;
            _definition = definition;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save(_definition, value);
            }
        }
    }
}
