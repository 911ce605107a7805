// Part of the stand-in for the settings plug-in (Xam.Plugins.Settings, not served for net10.0): the
// store behind both namespaces' CrossSettings.Current.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Refractored.Xam.Settings
{
    /// <summary>
    /// Settings kept in one JSON file in the app's folder under the user's local application data.
    /// Each value remembers its type; reading it as another type throws InvalidCastException, as
    /// the phone's preference store does.
    /// </summary>
    internal class SettingsImplementation : Abstractions.ISettings, Plugin.Settings.Abstractions.ISettings
    {
        public static readonly SettingsImplementation Instance = new SettingsImplementation();

        private readonly object _gate = new object();
        private Dictionary<string, StoredValue> _values;

        public T GetValueOrDefault<T>(string key, T defaultValue = default(T))
        {
            lock (_gate)
            {
                StoredValue stored;
                if (!Values.TryGetValue(key, out stored))
                {
                    return defaultValue;
                }
                if (stored.Type != typeof(T).FullName)
                {
                    throw new InvalidCastException(string.Format("The setting '{0}' is a {1}, not a {2}.", key, stored.Type, typeof(T).FullName));
                }
                return (T)FromText(stored.Value, typeof(T));
            }
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (_gate)
            {
                var stored = new StoredValue { Type = typeof(T).FullName, Value = ToText(value) };
                StoredValue existing;
                if (Values.TryGetValue(key, out existing) && existing.Type == stored.Type && existing.Value == stored.Value)
                {
                    return false;
                }
                Values[key] = stored;
                Save();
                return true;
            }
        }

        private static string FolderPath
        {
            get
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
                if (string.IsNullOrEmpty(root))
                {
                    root = AppContext.BaseDirectory;
                }
                var app = Assembly.GetEntryAssembly()?.GetName().Name ?? "app";
                return Path.Combine(root, app, "xam.plugins.settings");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(FolderPath, "settings.json"); }
        }

        private Dictionary<string, StoredValue> Values
        {
            get
            {
                if (_values == null)
                {
                    _values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, StoredValue>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, StoredValue>()
                        : new Dictionary<string, StoredValue>();
                }
                return _values;
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(FolderPath);
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(Values));
            File.Move(temporary, FilePath, true);
        }

        private static string ToText(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(string text, Type type)
        {
            if (text == null)
            {
                return null;
            }
            if (type == typeof(Guid))
            {
                return Guid.Parse(text);
            }
            if (type == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            return Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One value with the name of its type.
        /// </summary>
        private class StoredValue
        {
            public string Type { get; set; }

            public string Value { get; set; }
        }
    }
}
