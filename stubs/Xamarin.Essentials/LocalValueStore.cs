// Part of the stand-in for Xamarin.Essentials (its served .NET build only throws outside a phone):
// the file that Preferences and SecureStorage keep their values in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

// The settings plug-in's stand-in keeps its values in the same kind of store.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Refractored.Xam.Settings")]

namespace Xamarin.Essentials
{
    /// <summary>
    /// Typed key/value pairs kept in one JSON file in the app's folder under the user's local
    /// application data. Each value remembers its type, and reading it as another type throws
    /// InvalidCastException, as the phone's preference store does.
    /// </summary>
    internal class LocalValueStore
    {
        private readonly string _fileName;
        private readonly bool _private;
        private readonly object _gate = new object();
        private Dictionary<string, StoredValue> _values;

        public LocalValueStore(string fileName, bool privateToUser)
        {
            _fileName = fileName;
            _private = privateToUser;
        }

        /// <summary>
        /// The folder of this app's stores.
        /// </summary>
        public static string AppDataDirectory
        {
            get
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
                if (string.IsNullOrEmpty(root))
                {
                    root = AppContext.BaseDirectory;
                }
                var app = Assembly.GetEntryAssembly()?.GetName().Name ?? "app";
                return Path.Combine(root, app, "xamarin.essentials");
            }
        }

        public T Get<T>(string key, T defaultValue)
        {
            lock (_gate)
            {
                StoredValue stored;
                if (!Values.TryGetValue(key, out stored))
                {
                    return defaultValue;
                }
                if (stored.Type != typeof(T).Name)
                {
                    throw new InvalidCastException(string.Format("The value of '{0}' is a {1}, not a {2}.", key, stored.Type, typeof(T).Name));
                }
                return (T)Convert.ChangeType(stored.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Saves the value; true when it was new or changed.
        /// </summary>
        public bool Set<T>(string key, T value)
        {
            lock (_gate)
            {
                var stored = new StoredValue
                {
                    Type = typeof(T).Name,
                    Value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
                };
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

        public bool Remove(string key)
        {
            lock (_gate)
            {
                if (!Values.Remove(key))
                {
                    return false;
                }
                Save();
                return true;
            }
        }

        private string FilePath
        {
            get { return Path.Combine(AppDataDirectory, _fileName); }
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
            Directory.CreateDirectory(AppDataDirectory);
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(Values));
            if (_private && !OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            File.Move(temporary, FilePath, true);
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
