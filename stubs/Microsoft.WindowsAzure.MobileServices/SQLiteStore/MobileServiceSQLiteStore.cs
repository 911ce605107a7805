// Stand-in for Microsoft.WindowsAzure.MobileServices.SQLiteStore.MobileServiceSQLiteStore of the
// mobile-apps client library (not served by NuGet for net10.0). Rows are kept in a SQLite file
// through SQLitePCLRaw.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLitePCL;

namespace Microsoft.WindowsAzure.MobileServices.SQLiteStore
{
    /// <summary>
    /// Local store in a SQLite file: one SQL table per defined table, each row its id and its JSON.
    /// A relative file name is placed in the app's folder under the user's local application data.
    /// </summary>
    public class MobileServiceSQLiteStore : IMobileServiceLocalStore
    {
        private readonly object _gate = new object();
        private readonly HashSet<string> _tables = new HashSet<string>(StringComparer.Ordinal);
        private sqlite3 _db;
        private bool _initialized;

        static MobileServiceSQLiteStore()
        {
            Batteries_V2.Init();
        }

        public MobileServiceSQLiteStore(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }
            FileName = Path.IsPathRooted(fileName) ? fileName : Path.Combine(DefaultFolder(), fileName);
        }

        /// <summary>
        /// Full path of the SQLite file.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Defines the table of T, named as the client names it.
        /// </summary>
        public void DefineTable<T>()
        {
            DefineTable(new MobileServiceJsonSerializerSettings().ContractResolver.ResolveTableName(typeof(T)));
        }

        public void DefineTable(string tableName)
        {
            lock (_gate)
            {
                if (_initialized)
                {
                    throw new InvalidOperationException("Cannot define a table after the store has been initialized.");
                }
                _tables.Add(tableName);
            }
        }

        public Task InitializeAsync()
        {
            lock (_gate)
            {
                if (_initialized)
                {
                    throw new InvalidOperationException("The store is already initialized.");
                }
                var folder = Path.GetDirectoryName(FileName);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                Check(raw.sqlite3_open_v2(FileName, out _db, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE | raw.SQLITE_OPEN_FULLMUTEX, null), "open");
                foreach (var table in _tables)
                {
                    Execute("CREATE TABLE IF NOT EXISTS " + Quote(table) + " (id TEXT PRIMARY KEY NOT NULL, item TEXT NOT NULL)", null);
                }
                _initialized = true;
            }
            return Task.CompletedTask;
        }

        public Task<JObject> LookupAsync(string tableName, string id)
        {
            lock (_gate)
            {
                RequireTable(tableName);
                var rows = Query("SELECT item FROM " + Quote(tableName) + " WHERE id = ?1", id);
                return Task.FromResult(rows.FirstOrDefault());
            }
        }

        public Task<IList<JObject>> ReadAsync(string tableName)
        {
            lock (_gate)
            {
                RequireTable(tableName);
                IList<JObject> rows = Query("SELECT item FROM " + Quote(tableName) + " ORDER BY rowid", null);
                return Task.FromResult(rows);
            }
        }

        public Task UpsertAsync(string tableName, IEnumerable<JObject> items)
        {
            lock (_gate)
            {
                RequireTable(tableName);
                InTransaction(() =>
                {
                    foreach (var item in items)
                    {
                        var id = (string)item[MobileServiceSystemColumns.Id];
                        if (string.IsNullOrEmpty(id))
                        {
                            throw new ArgumentException("Every item must have an id.", nameof(items));
                        }
                        Execute("INSERT INTO " + Quote(tableName) + " (id, item) VALUES (?1, ?2) ON CONFLICT(id) DO UPDATE SET item = excluded.item",
                            new[] { id, item.ToString(Formatting.None) });
                    }
                });
            }
            return Task.CompletedTask;
        }

        public Task DeleteAsync(string tableName, IEnumerable<string> ids)
        {
            lock (_gate)
            {
                RequireTable(tableName);
                InTransaction(() =>
                {
                    foreach (var id in ids)
                    {
                        Execute("DELETE FROM " + Quote(tableName) + " WHERE id = ?1", new[] { id });
                    }
                });
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_db != null)
                {
                    _db.Dispose();
                    _db = null;
                }
            }
        }

        private static string DefaultFolder()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(root))
            {
                root = AppContext.BaseDirectory;
            }
            return Path.Combine(root, System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "app");
        }

        private static string Quote(string tableName)
        {
            return "\"" + tableName.Replace("\"", "\"\"") + "\"";
        }

        private void RequireTable(string tableName)
        {
            if (!_initialized || _db == null)
            {
                throw new InvalidOperationException("The store must be initialized before it is used.");
            }
            if (!_tables.Contains(tableName))
            {
                throw new InvalidOperationException(string.Format("Table with name '{0}' is not defined.", tableName));
            }
        }

        private void InTransaction(Action action)
        {
            Execute("BEGIN", null);
            try
            {
                action();
                Execute("COMMIT", null);
            }
            catch
            {
                Execute("ROLLBACK", null);
                throw;
            }
        }

        private void Execute(string sql, string[] values)
        {
            sqlite3_stmt statement = Prepare(sql, values);
            try
            {
                var result = raw.sqlite3_step(statement);
                if (result != raw.SQLITE_DONE && result != raw.SQLITE_ROW)
                {
                    Check(result, sql);
                }
            }
            finally
            {
                statement.Dispose();
            }
        }

        private List<JObject> Query(string sql, string value)
        {
            var rows = new List<JObject>();
            sqlite3_stmt statement = Prepare(sql, value == null ? null : new[] { value });
            try
            {
                int result;
                while ((result = raw.sqlite3_step(statement)) == raw.SQLITE_ROW)
                {
                    rows.Add((JObject)MobileServiceJson.Parse(raw.sqlite3_column_text(statement, 0).utf8_to_string()));
                }
                if (result != raw.SQLITE_DONE)
                {
                    Check(result, sql);
                }
            }
            finally
            {
                statement.Dispose();
            }
            return rows;
        }

        private sqlite3_stmt Prepare(string sql, string[] values)
        {
            sqlite3_stmt statement;
            Check(raw.sqlite3_prepare_v2(_db, sql, out statement), sql);
            if (values != null)
            {
                for (var i = 0; i < values.Length; i++)
                {
                    Check(raw.sqlite3_bind_text(statement, i + 1, values[i]), sql);
                }
            }
            return statement;
        }

        private void Check(int result, string what)
        {
            if (result != raw.SQLITE_OK)
            {
                var message = _db == null ? result.ToString() : raw.sqlite3_errmsg(_db).utf8_to_string();
                throw new InvalidOperationException(string.Format("SQLite error {0} ({1}): {2}", result, what, message));
            }
        }
    }
}
