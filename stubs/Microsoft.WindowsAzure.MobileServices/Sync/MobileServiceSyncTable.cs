// Stand-in for the offline table of the mobile-apps client library (not served by NuGet for
// net10.0).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// An offline table of T: rows are turned into JSON with the client's serializer settings and
    /// handed to the sync context, which keeps them in the local store and queues the changes.
    /// </summary>
    internal class MobileServiceSyncTable<T> : IMobileServiceSyncTable<T>
    {
        private readonly MobileServiceSyncContext _context;
        private readonly MobileServiceClient _client;

        public MobileServiceSyncTable(string tableName, MobileServiceSyncContext context, MobileServiceClient client)
        {
            TableName = tableName;
            _context = context;
            _client = client;
        }

        public string TableName { get; private set; }

        public IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate)
        {
            return new MobileServiceTableQuery<T>(TableName, predicate);
        }

        public async Task<IEnumerable<T>> ReadAsync(IMobileServiceTableQuery<T> query)
        {
            var tableQuery = AsTableQuery(query);
            var rows = await _context.ReadAsync(TableName).ConfigureAwait(false);
            return rows.Select(ToInstance).Where(tableQuery.Matches).ToList();
        }

        public async Task<List<T>> ToListAsync()
        {
            var rows = await _context.ReadAsync(TableName).ConfigureAwait(false);
            return rows.Select(ToInstance).ToList();
        }

        public async Task InsertAsync(T instance)
        {
            var item = ToJson(instance);
            // A row without an id gets a new one, written back into the instance.
            if (string.IsNullOrEmpty((string)item[MobileServiceSystemColumns.Id]))
            {
                item[MobileServiceSystemColumns.Id] = Guid.NewGuid().ToString();
            }
            await _context.InsertAsync(TableName, item).ConfigureAwait(false);
            Populate(item, instance);
        }

        public async Task UpdateAsync(T instance)
        {
            var item = ToJson(instance);
            await _context.UpdateAsync(TableName, item).ConfigureAwait(false);
            Populate(item, instance);
        }

        public async Task DeleteAsync(T instance)
        {
            await _context.DeleteAsync(TableName, ToJson(instance)).ConfigureAwait(false);
        }

        public Task PullAsync(string queryId, IMobileServiceTableQuery<T> query, CancellationToken cancellationToken = default(CancellationToken))
        {
            var tableQuery = AsTableQuery(query);
            return _context.PullAsync(TableName, queryId, row => tableQuery.Matches(ToInstance(row)), cancellationToken);
        }

        public Task PurgeAsync(string queryId, IMobileServiceTableQuery<T> query, bool force, CancellationToken cancellationToken)
        {
            var tableQuery = query == null ? null : AsTableQuery(query);
            Func<JObject, bool> matches = tableQuery == null ? (Func<JObject, bool>)null : row => tableQuery.Matches(ToInstance(row));
            return _context.PurgeAsync(TableName, queryId, matches, force, cancellationToken);
        }

        public Task PurgeAsync(string queryId, string query, bool force, CancellationToken cancellationToken)
        {
            if (query != null)
            {
                throw new NotSupportedException("This client purges by table query; an OData filter string must be null (all rows).");
            }
            return _context.PurgeAsync(TableName, queryId, null, force, cancellationToken);
        }

        private MobileServiceTableQuery<T> AsTableQuery(IMobileServiceTableQuery<T> query)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }
            var tableQuery = query as MobileServiceTableQuery<T>;
            if (tableQuery == null || tableQuery.TableName != TableName)
            {
                throw new ArgumentException("The query was not made by this table's Where.", nameof(query));
            }
            return tableQuery;
        }

        private JsonSerializer Serializer
        {
            get { return JsonSerializer.Create(_client.SerializerSettings); }
        }

        private JObject ToJson(T instance)
        {
            if (instance == null)
            {
                throw new ArgumentNullException(nameof(instance));
            }
            return JObject.FromObject(instance, Serializer);
        }

        private T ToInstance(JObject row)
        {
            return row.ToObject<T>(Serializer);
        }

        private void Populate(JObject item, T instance)
        {
            using (var reader = item.CreateReader())
            {
                Serializer.Populate(reader, instance);
            }
        }
    }
}
