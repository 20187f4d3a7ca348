// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, paths, logging and config files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;

        /// <summary>
        /// The version argument is dropped here; BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config"));
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _name;

        public ManualLogSource(string name) { _name = name; }

        public void LogInfo(object data) => System.Console.WriteLine($"[Info   : {_name}] {data}");
        public void LogWarning(object data) => System.Console.WriteLine($"[Warning: {_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Settings read from a .cfg file: [Section] headers, Key = Value lines, # comments.</summary>
    public class ConfigFile
    {
        readonly Dictionary<string, string> _fromFile = new Dictionary<string, string>();
        readonly Dictionary<string, Action<string>> _setters = new Dictionary<string, Action<string>>();

        public event EventHandler SettingChanged;

        /// <summary>
        /// The file is only read here. BepInEx also writes the config file, adding defaults on Bind
        /// and saving on changes.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) _fromFile[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description, null));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key again makes a new entry here, and the setter then
            // drives only the newer one; BepInEx returns the existing entry.
            var entry = new ConfigEntry<T>(this, defaultValue, description.Range as AcceptableValueRange<T>);
            string id = section + "." + key;
            _setters[id] = text => entry.Value = (T)Parse(typeof(T), text);
            if (_fromFile.TryGetValue(id, out string text)) _setters[id](text);
            return entry;
        }

        /// <summary>Sets "Section.Key" from its text, as a settings screen would.</summary>
        public void Set(string id, string text)
        {
            if (!_setters.TryGetValue(id, out Action<string> set)) throw new KeyNotFoundException("no setting " + id);
            set(text);
        }

        /// <summary>
        /// The sender is the entry and the args are empty. In BepInEx the sender is the ConfigFile,
        /// and the args carry the changed setting.
        /// </summary>
        internal void Changed(object entry) => SettingChanged?.Invoke(entry, EventArgs.Empty);

        static object Parse(Type type, string text) => type == typeof(KeyboardShortcut)
            ? KeyboardShortcut.Parse(text)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        readonly AcceptableValueRange<T> _range;
        T _value;

        internal ConfigEntry(ConfigFile file, T value, AcceptableValueRange<T> range) { _file = file; _range = range; _value = value; }

        public T Value
        {
            get => _value;
            set
            {
                if (_range != null) value = _range.Clamp(value);
                if (Equals(value, _value)) return;
                _value = value;
                _file.Changed(this);
            }
        }
    }

    public class ConfigDescription
    {
        internal readonly object Range;

        public ConfigDescription(string description, object acceptableValues) { Range = acceptableValues; }
    }

    public class AcceptableValueRange<T>
    {
        readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }

        internal T Clamp(T value)
        {
            var c = Comparer<T>.Default;
            return c.Compare(value, _min) < 0 ? _min : c.Compare(value, _max) > 0 ? _max : value;
        }
    }

    /// <summary>A main key with modifiers held; written "T + LeftAlt", main key first, empty for none.</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _modifiers = modifiers; }

        public static KeyboardShortcut Empty => new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public static KeyboardShortcut Parse(string text)
        {
            // An unknown key name throws here; BepInEx logs it and gives an empty shortcut.
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object o) => o is KeyboardShortcut k && k.MainKey == MainKey && k.Modifiers.SequenceEqual(Modifiers);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}
