/*
 * Stand-in for BepInEx 6 (IL2CPP), the mod loader, which can't be had here. Only what the plug-in
 * calls: its attributes, the plug-in base with its log, config file and components, the chainloader
 * that loads plug-ins (the host's part calls Load as BepInEx would), the config file with its
 * entries, and log sources that print to standard output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace BepInEx
{
    /// <summary>Where BepInEx lives in the game folder; the host's part sets it.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            SoftDependency = 2,
        }

        /// <summary>Nothing is checked: a soft dependency may be missing.</summary>
        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Keeps the loaded plug-ins by GUID.</summary>
    public abstract class BaseChainloader
    {
        public Dictionary<string, BasePlugin> Plugins { get; } = new();

        /// <summary>Creates, registers and starts a plug-in, as the chainloader does at game start.</summary>
        public T Load<T>() where T : BasePlugin, new()
        {
            T plugin = new T();
            Plugins[plugin.Info.GUID] = plugin;
            plugin.Load();
            return plugin;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public sealed class IL2CPPChainloader : Bootstrap.BaseChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
    }

    /// <summary>
    /// A plug-in: its log is named after it and its config file is
    /// <c>&lt;BepInEx root&gt;/config/&lt;GUID&gt;.cfg</c>.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = Logger.CreateLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", Info.GUID + ".cfg"));
        }

        internal BepInPlugin Info { get; }
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Hands a new component to Unity's frames.</summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour
        {
            T component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            UnityEngine.MonoBehaviour.Attach(component);
            return component;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        /// <summary>The text and tags are for the game's mod manager, which isn't here.</summary>
        public ConfigDescription(string description, object acceptableValues, params object[] tags)
        {
        }
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>Raised each time the value is set to another one.</summary>
        public event EventHandler SettingChanged;

        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T value) => _value = value;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }
    }

    /// <summary>
    /// A config file of <c>[Section]</c> headers and <c>Key = value</c> lines. A bound key missing
    /// from the file is written there with its default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _texts = new();
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (equals > 0 && !line.StartsWith("#"))
                    _texts[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase known)) return (ConfigEntry<T>)known;
            T value = defaultValue;
            if (_texts.TryGetValue((section, key), out string text))
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            else
            {
                _texts[(section, key)] = value is bool flag ? (flag ? "true" : "false")
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
                Save();
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(value);
            _entries[(section, key)] = entry;
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using StreamWriter writer = new StreamWriter(_path);
            string section = null;
            foreach (var ((entrySection, key), text) in _texts)
            {
                if (entrySection != section) writer.WriteLine($"{(section == null ? "" : "\n")}[{entrySection}]");
                section = entrySection;
                writer.WriteLine($"{key} = {text}");
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    /// <summary>Prints <c>[Level:Source] message</c> to standard output.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}:{_sourceName}] {data}");
    }
}
