// Stand-in for BepInEx, the game's mod loader: a plug-in's attribute, logger and settings file.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        public BepInPlugin(string guid, string name, string version) => (GUID, Name) = (guid, name);
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected readonly ManualLogSource Logger;
        protected readonly ConfigFile Config;

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile($"BepInEx/config/{info.GUID}.cfg");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) => _source = source;

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path))
                    if (line.Split('=') is { Length: 2 } pair)
                        _values[pair[0].Trim()] = pair[1].Trim();
        }

        /// <summary>
        /// Unlike BepInEx, this Bind ignores section and description, matches a key from any
        /// section of the file and never writes the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new ConfigEntry<T> { Value = _values.TryGetValue(key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue };
    }

    public class ConfigEntry<T>
    {
        public T Value;
    }
}
