// Stand-in for the BepInEx mod loader: see README.md. A settings file in the loader's .cfg format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    // "[Section]" headers, "## description" and "# Setting type/Default value" comments and
    // "Key = value" lines. Values read for keys nobody has bound yet are kept as orphans: the next
    // Bind of that key takes the text, and Save writes them back unchanged.
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        readonly BepInPlugin _owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        bool _reloading;

        public string ConfigFilePath { get; }
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase old))
                return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(configDefinition);
            }
            Save();
            return entry;
        }

        // Values of bound entries are set (raising SettingChanged where they change); the rest
        // become orphans.
        public void Reload()
        {
            // BepInEx raises a ConfigReloaded event when a reload ends; this stub has no such
            // event.
            OrphanedEntries.Clear();
            string section = string.Empty;
            _reloading = true;
            try
            {
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2) continue;
                    var def = new ConfigDefinition(section, split[0].Trim());
                    string value = split[1].Trim();
                    if (_entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[def] = value;
                }
            }
            finally { _reloading = false; }
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (dir != null) Directory.CreateDirectory(dir);
            // BepInEx takes a lock around file reads and writes; this stub reads and saves with no
            // lock.
            using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            if (_owner != null)
            {
                writer.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                writer.WriteLine();
            }
            var all = _entries.Select(x => (def: x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(x => (def: x.Key, entry: (ConfigEntryBase)null, value: x.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (var item in section)
                {
                    writer.WriteLine();
                    item.entry?.WriteDescription(writer);
                    writer.WriteLine(item.def.Key + " = " + item.value);
                }
                writer.WriteLine();
            }
        }

        internal void OnSettingChanged(object sender)
        {
            // One try wraps the whole invocation, so a throwing handler skips every handler after
            // it, where BepInEx calls and guards each handler on its own.
            try { SettingChanged?.Invoke(sender, new SettingChangedEventArgs()); }
            catch (Exception e) { Log.LogError(e); }
            // There is no SaveOnConfigSet switch here: every change outside Reload saves, while
            // BepInEx saves only when that property is true, its default.
            if (!_reloading) Save();
        }
    }
}
