// Stand-in for the BepInEx loader (namespaces BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap), which can't be had here: the plug-in attribute and base class, settings kept
// in the plug-in's .cfg file, a console log and the list of loaded plug-ins that the host fills.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    /// <summary>
    /// Config and Logger are made from the plug-in's own BepInPlugin attribute before its Awake.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Every loaded plug-in by GUID, filled by the host.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// An ini-like file: "[Section]" lines, "## description" lines and "Key = value" lines.
    /// </summary>
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_fromFile = new Dictionary<string, string>();
        private readonly SortedDictionary<string, List<string>> m_sections = new SortedDictionary<string, List<string>>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path))
                return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    m_fromFile[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// The value comes from the file when it holds the key, else the default; the file is then
        /// written with every bound setting so a user can edit it.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_fromFile.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            if (!m_sections.TryGetValue(section, out var lines))
                m_sections[section] = lines = new List<string>();
            lines.Add($"## {description}");
            lines.Add(string.Format(CultureInfo.InvariantCulture, "{0} = {1}", key, entry.Value));
            lines.Add("");

            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            var all = new List<string>();
            foreach (var s in m_sections)
            {
                all.Add($"[{s.Key}]");
                all.Add("");
                all.AddRange(s.Value);
            }
            File.WriteAllLines(m_path, all);
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string source) => m_source = source;

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{m_source,10}] {data}");
    }
}
