// Stand-in for Microsoft.WindowsAzure.MobileServices.Sync.IMobileServiceSyncTable<T> of the
// mobile-apps client library (not served by NuGet for net10.0).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// An offline table: reads and writes go to the local store, writes are queued for the next
    /// push, and pulls bring the service's rows into the local store.
    /// </summary>
    public interface IMobileServiceSyncTable<T>
    {
        string TableName { get; }

        IMobileServiceTableQuery<T> Where(Expression<Func<T, bool>> predicate);

        Task<IEnumerable<T>> ReadAsync(IMobileServiceTableQuery<T> query);

        Task<List<T>> ToListAsync();

        Task InsertAsync(T instance);

        Task UpdateAsync(T instance);

        Task DeleteAsync(T instance);

        /// <summary>
        /// Pulls the service's rows that match the query into the local store. A query id makes
        /// the pull incremental: only rows changed since the last pull of that id are read.
        /// </summary>
        Task PullAsync(string queryId, IMobileServiceTableQuery<T> query, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Removes the rows matching the query from the local store (all rows when it is null).
        /// </summary>
        Task PurgeAsync(string queryId, IMobileServiceTableQuery<T> query, bool force, CancellationToken cancellationToken);

        /// <summary>
        /// Removes the rows from the local store; the query, an OData filter, must be null (all
        /// rows).
        /// </summary>
        Task PurgeAsync(string queryId, string query, bool force, CancellationToken cancellationToken);
    }
}
