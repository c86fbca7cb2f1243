// Stand-in for the plug-in loader BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging).
// Not the loader: a plug-in is created with AddComponent as the loader would; its Config reads
// <Paths.ConfigPath>/<GUID>.cfg when that file exists ([Section] and Key = Value lines) and its
// Logger writes one console line a call.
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
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx keeps it as the plug-in's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here, unlike BepInEx, which loads the plug-in only when the
        /// game process has that name.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the example and the tests may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written by any source, for the tests to read.</summary>
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string section, string key), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string section, string key), object> _entries = new Dictionary<(string, string), object>();

        /// <summary>
        /// Unlike BepInEx, this stub never creates or writes the file back; a missing file just
        /// leaves every entry at its default.
        /// </summary>
        public ConfigFile(string configPath)
        {
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>The file's value, when it has one that parses, replaces the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out object existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(configDescription, defaultValue);
            if (_fileValues.TryGetValue((section, key), out string text) && TryParse(text, out T value))
                entry.Value = value;
            _entries[(section, key)] = entry;
            return entry;
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            try
            {
                if (typeof(T) == typeof(KeyboardShortcut)) value = (T)(object)KeyboardShortcut.Parse(text);
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;

        internal ConfigEntry(ConfigDescription description, T defaultValue)
        {
            Description = description;
            Value = defaultValue;
        }

        public ConfigDescription Description { get; }

        /// <summary>A ranged entry keeps its value inside the range.</summary>
        public T Value
        {
            get => _value;
            // No SettingChanged event is raised on a change here, unlike BepInEx's ConfigEntry.
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is dropped in this stub; BepInEx keeps it as the entry's
        /// Description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx rejects a range whose minimum is above its maximum; this stub accepts it
        /// unchecked.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }

        public KeyCode MainKey { get; }

        /// <summary>"H", or "H + LeftControl" with modifiers: the first key is the main key.</summary>
        internal static KeyboardShortcut Parse(string text)
        {
            // Modifier keys after the first are dropped here, while BepInEx keeps them as the
            // shortcut's modifiers.
            return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text.Split('+')[0].Trim(), true));
        }
    }
}
