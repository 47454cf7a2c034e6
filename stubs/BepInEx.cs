/*
 * Stand-in for the BepInEx plug-in framework (BepInEx, BepInEx.Configuration, BepInEx.Logging):
 * the plug-in base class with its logger and its settings file, a ConfigFile that reads and writes
 * "[Section]" / "Key = value" text and keeps values within their acceptable range, and the
 * plug-in attributes the loader reads.
 */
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>The folder of the settings files; the host sets it before loading plug-ins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    /// <summary>
    /// The constructor reads the BepInPlugin attribute, so a subclass without one throws here.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;
        public ManualLogSource(string sourceName) => m_name = sourceName;
        /// <summary>
        /// This stub writes straight to standard output, whereas BepInEx sends log entries to its
        /// registered listeners.
        /// </summary>
        public void LogInfo(object data) => System.Console.WriteLine("[Info   :" + m_name + "] " + data);
        public void LogWarning(object data) => System.Console.WriteLine("[Warning:" + m_name + "] " + data);
        public void LogError(object data) => System.Console.WriteLine("[Error  :" + m_name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts a minimum above the maximum, unlike BepInEx, which throws
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile m_file;
        private T m_value;
        internal ConfigEntry(ConfigFile file) => m_file = file;

        /// <summary>Kept within the acceptable values; setting it writes the file.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                m_value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                m_file.Save();
            }
        }

        internal override string Text => ConfigFile.Write(m_value);
    }

    public class ConfigFile
    {
        /// <summary>Values read from the file, by "section/key", whether bound yet or not.</summary>
        private readonly Dictionary<string, string> m_stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        /// <summary>Reads the file when there is one; the first Bind writes it.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var existing = m_entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this) { Section = section, Key = key, Description = configDescription };
            m_entries.Add(entry);
            var value = defaultValue;
            if (m_stored.TryGetValue(section + "/" + key, out var text))
                try { value = (T)Read(text, typeof(T)); }
                catch (FormatException) { }
                catch (ArgumentException) { }
            entry.Value = value;
            return entry;
        }

        private void Reload()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                    m_stored[section + "/" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>Bound entries with their descriptions, and stored values nothing has bound, by section.</summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            var bound = m_entries.Select(e => e.Section + "/" + e.Key);
            var orphans = m_stored.Keys.Except(bound).Select(k => (Section: k.Substring(0, k.IndexOf('/')), Key: k.Substring(k.IndexOf('/') + 1)));
            var sections = m_entries.Select(e => e.Section).Concat(orphans.Select(o => o.Section)).Distinct();
            foreach (var section in sections)
            {
                lines.Add("[" + section + "]");
                foreach (var entry in m_entries.Where(e => e.Section == section))
                {
                    // This stub writes only the description line, whereas BepInEx also writes the
                    // setting's type, its default value and its acceptable range as comments.
                    lines.Add("## " + entry.Description.Description);
                    lines.Add(entry.Key + " = " + entry.Text);
                }
                foreach (var orphan in orphans.Where(o => o.Section == section))
                    lines.Add(orphan.Key + " = " + m_stored[section + "/" + orphan.Key]);
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            Vector2 v => v.x.ToString("R", CultureInfo.InvariantCulture) + ", " + v.y.ToString("R", CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        private static object Read(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Vector2))
            {
                var parts = text.Split(',');
                if (parts.Length != 2) throw new FormatException(text);
                return new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
