// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration), which no registry serves: the plug-in
// attribute, the plug-in base class with its config file, and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Only the GUID is kept; the BepInEx attribute also exposes Name and Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;
        public string GUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // BepInEx/config/<GUID>.cfg under the working directory.
        protected BaseUnityPlugin() => Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new();
        private readonly List<(string section, string text)> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (eq > 0 && !line.StartsWith('#')) _values[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        // The file's value, else the default (also when the file's value does not parse); then the file is saved.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_values.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.Value = typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
                {
                }
            }
            // Each entry is written as a description line and key = value; BepInEx also writes the
            // setting type and the default value.
            _entries.Add((section, "## " + description + "\n" + key + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, string.Concat(_entries.GroupBy(e => e.section)
                .Select(g => "[" + g.Key + "]\n\n" + string.Join("\n\n", g.Select(e => e.text)) + "\n\n")));
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => _keys = modifiers.Prepend(mainKey).ToArray();

        // The main key is pressed this frame and the modifiers are held.
        public bool IsDown() => Input.GetKeyDown(_keys[0]) && _keys.Skip(1).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", _keys);

        /// <summary>
        /// An unknown key name throws here, which Bind turns into the default; the BepInEx
        /// Deserialize logs the error and returns an empty shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys[1..]);
        }
    }
}
