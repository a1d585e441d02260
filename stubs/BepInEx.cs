// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration), which can't be had here: a
// small working replacement of the members MyDirtyHoe calls. ConfigFile reads and writes
// BepInEx/config/<plugin GUID>.cfg under the working directory. The chainloader is in stubs/Game.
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is discarded in this stub, unlike BepInEx, which keeps it so the chainloader
        /// can load plug-ins after their dependencies and skip any whose hard dependency is
        /// missing.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string m_path;
        // What the file held when it was opened, by section and key.
        private readonly Dictionary<(string, string), string> m_saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public bool SaveOnConfigSet { get; set; } = true;

        public IReadOnlyList<ConfigEntryBase> Entries => m_entries;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_path = configPath;
            string section = "";
            foreach (string line in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0])
            {
                string text = line.Trim();
                if (text.StartsWith('[') && text.EndsWith(']'))
                {
                    section = text[1..^1];
                }
                else if (!text.StartsWith('#') && text.Contains('='))
                {
                    int split = text.IndexOf('=');
                    m_saved[(section, text[..split].Trim())] = text[(split + 1)..].Trim();
                }
            }
            if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub; BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (m_saved.TryGetValue((section, key), out string saved))
            {
                entry.SetSerializedValue(saved);
            }
            m_entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>
        /// Only bound entries are written here, so a key read from the file but never bound is
        /// dropped, and each entry gets only its description line; BepInEx writes unbound keys back
        /// and adds the type, default and acceptable values as comments.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
            using StreamWriter writer = new StreamWriter(m_path);
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine("## " + entry.Description.Description);
                    writer.WriteLine(entry.Key + " = " + entry.GetSerializedValue());
                }
                writer.WriteLine();
            }
        }

        // A value read from the file while binding is not a change.
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!m_entries.Contains(entry))
            {
                return;
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public string GetSerializedValue() => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>Sets the value from its text; text that is not a value of the setting's type is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            Type type = BoxedValue.GetType();
            try
            {
                BoxedValue = type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Debug.Log("[Warning:  BepInEx] " + Key + ": \"" + value + "\" is not a valid value");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set
            {
                T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (!EqualityComparer<T>.Default.Equals(clamped, m_value))
                {
                    m_value = clamped;
                    ConfigFile.OnSettingChanged(this);
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are discarded here; BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub does not check that the minimum lies below the maximum; BepInEx throws an
        /// ArgumentException for such a range.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }
}
