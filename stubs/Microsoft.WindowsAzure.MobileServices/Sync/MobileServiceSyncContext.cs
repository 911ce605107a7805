// Stand-in for the sync context of the mobile-apps client library (not served by NuGet for
// net10.0).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.WindowsAzure.MobileServices.Sync
{
    /// <summary>
    /// Keeps offline rows in the local store and the queue of local changes in its
    /// "__operations" table. Changes to one row fold into one queued operation (an insert then an
    /// update stays an insert, an insert then a delete cancels out). A push sends the queue in
    /// order through the sync handler; a pull first pushes the table's pending changes, then reads
    /// the service's rows page by page into the store, leaving rows with pending changes alone.
    /// </summary>
    internal class MobileServiceSyncContext : IMobileServiceSyncContext, IDisposable
    {
        internal const string OperationsTable = "__operations";
        internal const string ConfigTable = "__config";
        private const int PageSize = 50;

        private readonly MobileServiceClient _client;
        private readonly SemaphoreSlim _localLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _pushLock = new SemaphoreSlim(1, 1);
        private readonly List<MobileServiceTableOperation> _queue = new List<MobileServiceTableOperation>();
        private long _sequence;

        public MobileServiceSyncContext(MobileServiceClient client)
        {
            _client = client;
        }

        public IMobileServiceLocalStore Store { get; private set; }

        public IMobileServiceSyncHandler Handler { get; private set; }

        public bool IsInitialized { get; private set; }

        public long PendingOperations
        {
            get
            {
                lock (_queue)
                {
                    return _queue.Count;
                }
            }
        }

        public async Task InitializeAsync(IMobileServiceLocalStore store, IMobileServiceSyncHandler handler)
        {
            if (store == null)
            {
                throw new ArgumentNullException(nameof(store));
            }
            await _localLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (IsInitialized)
                {
                    throw new InvalidOperationException("The synchronization context is already initialized.");
                }
                store.DefineTable(OperationsTable);
                store.DefineTable(ConfigTable);
                await store.InitializeAsync().ConfigureAwait(false);
                var rows = await store.ReadAsync(OperationsTable).ConfigureAwait(false);
                lock (_queue)
                {
                    _queue.AddRange(rows.Select(r => MobileServiceTableOperation.FromStoreRow(r, _client)).OrderBy(o => o.Sequence));
                    _sequence = _queue.Count == 0 ? 0 : _queue.Max(o => o.Sequence);
                }
                Store = store;
                Handler = handler;
                IsInitialized = true;
            }
            finally
            {
                _localLock.Release();
            }
        }

        #region Local changes

        public async Task InsertAsync(string tableName, JObject item)
        {
            var id = RequireId(item);
            await WithLocalLockAsync(async () =>
            {
                var pending = Find(tableName, id);
                if (pending != null)
                {
                    throw new InvalidOperationException(string.Format("An {0} operation on the item is already in the queue.", pending.Kind.ToString().ToLowerInvariant()));
                }
                if (await Store.LookupAsync(tableName, id).ConfigureAwait(false) != null)
                {
                    throw new InvalidOperationException(string.Format("An item with id '{0}' already exists in the local table '{1}'.", id, tableName));
                }
                await EnqueueAsync(MobileServiceTableOperationKind.Insert, tableName, id, item).ConfigureAwait(false);
                await Store.UpsertAsync(tableName, new[] { item }).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        public async Task UpdateAsync(string tableName, JObject item)
        {
            var id = RequireId(item);
            await WithLocalLockAsync(async () =>
            {
                var pending = Find(tableName, id);
                if (pending == null)
                {
                    await EnqueueAsync(MobileServiceTableOperationKind.Update, tableName, id, item).ConfigureAwait(false);
                }
                else if (pending.Kind == MobileServiceTableOperationKind.Delete)
                {
                    throw new InvalidOperationException("A delete operation on the item is already in the queue.");
                }
                else
                {
                    // A pending insert or update is sent with the newest row.
                    pending.Item = (JObject)item.DeepClone();
                    await SaveAsync(pending).ConfigureAwait(false);
                }
                await Store.UpsertAsync(tableName, new[] { item }).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        public async Task DeleteAsync(string tableName, JObject item)
        {
            var id = RequireId(item);
            await WithLocalLockAsync(async () =>
            {
                var pending = Find(tableName, id);
                if (pending == null)
                {
                    await EnqueueAsync(MobileServiceTableOperationKind.Delete, tableName, id, item).ConfigureAwait(false);
                }
                else if (pending.Kind == MobileServiceTableOperationKind.Delete)
                {
                    throw new InvalidOperationException("A delete operation on the item is already in the queue.");
                }
                else if (pending.Kind == MobileServiceTableOperationKind.Insert)
                {
                    // The row never reached the service, so nothing is left to send.
                    await RemoveAsync(pending).ConfigureAwait(false);
                }
                else
                {
                    pending.Kind = MobileServiceTableOperationKind.Delete;
                    pending.Item = (JObject)item.DeepClone();
                    await SaveAsync(pending).ConfigureAwait(false);
                }
                await Store.DeleteAsync(tableName, new[] { id }).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        public async Task<IList<JObject>> ReadAsync(string tableName)
        {
            EnsureInitialized();
            return await Store.ReadAsync(tableName).ConfigureAwait(false);
        }

        #endregion

        #region Push

        public async Task PushAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            EnsureInitialized();
            await _pushLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var errors = new List<MobileServiceTableOperationError>();
                var status = MobileServicePushStatus.Complete;
                Exception networkError = null;
                List<MobileServiceTableOperation> batch;
                lock (_queue)
                {
                    batch = _queue.ToList();
                }

                foreach (var operation in batch)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException("The push was cancelled.");
                    }
                    lock (_queue)
                    {
                        if (!_queue.Contains(operation))
                        {
                            continue;
                        }
                    }

                    var kind = operation.Kind;
                    var edits = operation.Edits;
                    operation.ResetAbort();
                    operation.PushToken = cancellationToken;
                    JObject result;
                    try
                    {
                        result = Handler != null
                            ? await Handler.ExecuteTableOperationAsync(operation).ConfigureAwait(false)
                            : await operation.ExecuteAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is HttpRequestException || ex is TimeoutException)
                    {
                        status = MobileServicePushStatus.CancelledByNetworkError;
                        networkError = ex;
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (operation.IsAborted)
                        {
                            status = MobileServicePushStatus.CancelledByOperation;
                            break;
                        }
                        var serviceError = ex as MobileServiceInvalidOperationException;
                        string rawResult = null;
                        if (serviceError?.Response?.Content != null)
                        {
                            rawResult = await serviceError.Response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                        errors.Add(new MobileServiceTableOperationError(this, operation, serviceError?.Response?.StatusCode, rawResult, serviceError?.Value));
                        continue;
                    }

                    if (operation.IsAborted)
                    {
                        status = MobileServicePushStatus.CancelledByOperation;
                        break;
                    }
                    await WithLocalLockAsync(() => CompleteAsync(operation, kind, edits, result)).ConfigureAwait(false);
                }

                var pushResult = new MobileServicePushCompletionResult(errors, status);
                if (Handler != null)
                {
                    await Handler.OnPushCompleteAsync(pushResult).ConfigureAwait(false);
                }
                if (status != MobileServicePushStatus.Complete || errors.Any(e => !e.Handled))
                {
                    throw new MobileServicePushFailedException(pushResult, networkError);
                }
            }
            finally
            {
                _pushLock.Release();
            }
        }

        /// <summary>
        /// After the service took an operation: it leaves the queue and the server's row replaces
        /// the local one. If the row changed locally while it was sent, the operation stays queued
        /// with the newer row (an insert that reached the service then goes out as an update).
        /// </summary>
        private async Task CompleteAsync(MobileServiceTableOperation operation, MobileServiceTableOperationKind sentKind, int sentEdits, JObject result)
        {
            lock (_queue)
            {
                if (!_queue.Contains(operation))
                {
                    return;
                }
            }
            if (operation.Edits != sentEdits || operation.Kind != sentKind)
            {
                if (operation.Kind == MobileServiceTableOperationKind.Insert)
                {
                    operation.Kind = MobileServiceTableOperationKind.Update;
                }
                await SaveAsync(operation).ConfigureAwait(false);
                return;
            }
            await RemoveAsync(operation).ConfigureAwait(false);
            if (result != null && sentKind != MobileServiceTableOperationKind.Delete)
            {
                await Store.UpsertAsync(operation.TableName, new[] { result }).ConfigureAwait(false);
            }
        }

        public async Task UpdateOperationAsync(MobileServiceTableOperation operation, JObject item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            await WithLocalLockAsync(async () =>
            {
                RequireQueued(operation);
                operation.Item = (JObject)item.DeepClone();
                await SaveAsync(operation).ConfigureAwait(false);
                if (operation.Kind != MobileServiceTableOperationKind.Delete)
                {
                    await Store.UpsertAsync(operation.TableName, new[] { item }).ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Drops the operation; the row is then kept as given, or removed when item is null.
        /// </summary>
        public async Task CancelOperationAsync(MobileServiceTableOperation operation, JObject item)
        {
            await WithLocalLockAsync(async () =>
            {
                RequireQueued(operation);
                await RemoveAsync(operation).ConfigureAwait(false);
                if (item != null)
                {
                    await Store.UpsertAsync(operation.TableName, new[] { item }).ConfigureAwait(false);
                }
                else
                {
                    await Store.DeleteAsync(operation.TableName, new[] { operation.ItemId }).ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }

        #endregion

        #region Pull and purge

        public async Task PullAsync(string tableName, string queryId, Func<JObject, bool> matches, CancellationToken cancellationToken)
        {
            EnsureInitialized();
            bool hasPending;
            lock (_queue)
            {
                hasPending = _queue.Any(o => o.TableName == tableName);
            }
            if (hasPending)
            {
                await PushAsync(cancellationToken).ConfigureAwait(false);
            }

            var table = new MobileServiceTable(tableName, _client);
            var deltaKey = queryId == null ? null : DeltaTokenKey(tableName, queryId);
            var deltaToken = deltaKey == null ? null : await ReadDeltaTokenAsync(deltaKey).ConfigureAwait(false);
            DateTimeOffset? newest = deltaToken;
            var skip = 0;
            while (true)
            {
                var options = new Dictionary<string, string>
                {
                    { "$top", PageSize.ToString(CultureInfo.InvariantCulture) },
                    { "$skip", skip.ToString(CultureInfo.InvariantCulture) },
                    { "__includeDeleted", "true" }
                };
                if (deltaKey != null)
                {
                    options["$orderby"] = MobileServiceSystemColumns.UpdatedAt;
                    if (deltaToken.HasValue)
                    {
                        options["$filter"] = string.Format(CultureInfo.InvariantCulture, "({0} ge datetimeoffset'{1:yyyy-MM-ddTHH:mm:ss.fffK}')", MobileServiceSystemColumns.UpdatedAt, deltaToken.Value.ToUniversalTime());
                    }
                }
                var rows = await table.ReadAsync(options, cancellationToken).ConfigureAwait(false);
                await WithLocalLockAsync(() => ApplyPulledRowsAsync(tableName, rows, matches)).ConfigureAwait(false);
                foreach (var row in rows)
                {
                    var updatedAt = UpdatedAt(row);
                    if (updatedAt.HasValue && (!newest.HasValue || updatedAt.Value > newest.Value))
                    {
                        newest = updatedAt;
                    }
                }
                if (rows.Count < PageSize)
                {
                    break;
                }
                skip += rows.Count;
            }

            if (deltaKey != null && newest.HasValue && newest != deltaToken)
            {
                var row = new JObject
                {
                    [MobileServiceSystemColumns.Id] = deltaKey,
                    ["value"] = newest.Value.ToString("o", CultureInfo.InvariantCulture)
                };
                await Store.UpsertAsync(ConfigTable, new[] { row }).ConfigureAwait(false);
            }
        }

        private async Task ApplyPulledRowsAsync(string tableName, List<JObject> rows, Func<JObject, bool> matches)
        {
            var upserts = new List<JObject>();
            var deletes = new List<string>();
            foreach (var row in rows)
            {
                var id = (string)row[MobileServiceSystemColumns.Id];
                // Rows with local changes still queued keep their local content.
                if (id == null || Find(tableName, id) != null)
                {
                    continue;
                }
                if (row[MobileServiceSystemColumns.Deleted]?.Type == JTokenType.Boolean && (bool)row[MobileServiceSystemColumns.Deleted])
                {
                    deletes.Add(id);
                }
                else if (matches(row))
                {
                    upserts.Add(row);
                }
            }
            if (deletes.Count > 0)
            {
                await Store.DeleteAsync(tableName, deletes).ConfigureAwait(false);
            }
            if (upserts.Count > 0)
            {
                await Store.UpsertAsync(tableName, upserts).ConfigureAwait(false);
            }
        }

        public async Task PurgeAsync(string tableName, string queryId, Func<JObject, bool> matches, bool force, CancellationToken cancellationToken)
        {
            EnsureInitialized();
            await _localLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var rows = await Store.ReadAsync(tableName).ConfigureAwait(false);
                var ids = rows.Where(r => matches == null || matches(r)).Select(r => (string)r[MobileServiceSystemColumns.Id]).ToList();
                List<MobileServiceTableOperation> pending;
                lock (_queue)
                {
                    pending = _queue.Where(o => o.TableName == tableName && (matches == null || ids.Contains(o.ItemId))).ToList();
                }
                if (pending.Count > 0)
                {
                    if (!force)
                    {
                        throw new InvalidOperationException("The table cannot be purged because it has pending operations.");
                    }
                    foreach (var operation in pending)
                    {
                        await RemoveAsync(operation).ConfigureAwait(false);
                    }
                }
                await Store.DeleteAsync(tableName, ids).ConfigureAwait(false);

                // The purged rows must be read again in full on the next pull.
                var tokenIds = new List<string>();
                if (queryId != null)
                {
                    tokenIds.Add(DeltaTokenKey(tableName, queryId));
                }
                if (matches == null)
                {
                    var prefix = DeltaTokenKey(tableName, string.Empty);
                    tokenIds.AddRange((await Store.ReadAsync(ConfigTable).ConfigureAwait(false))
                        .Select(r => (string)r[MobileServiceSystemColumns.Id])
                        .Where(k => k.StartsWith(prefix, StringComparison.Ordinal)));
                }
                await Store.DeleteAsync(ConfigTable, tokenIds).ConfigureAwait(false);
            }
            finally
            {
                _localLock.Release();
            }
        }

        private static string DeltaTokenKey(string tableName, string queryId)
        {
            return "deltaToken|" + tableName + "|" + queryId;
        }

        private async Task<DateTimeOffset?> ReadDeltaTokenAsync(string key)
        {
            var row = await Store.LookupAsync(ConfigTable, key).ConfigureAwait(false);
            var value = (string)row?["value"];
            if (value == null)
            {
                return null;
            }
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        private static DateTimeOffset? UpdatedAt(JObject row)
        {
            var token = row[MobileServiceSystemColumns.UpdatedAt];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            if (token.Type == JTokenType.Date)
            {
                return (DateTimeOffset)token;
            }
            DateTimeOffset parsed;
            return DateTimeOffset.TryParse((string)token, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed) ? parsed : (DateTimeOffset?)null;
        }

        #endregion

        #region Queue

        private MobileServiceTableOperation Find(string tableName, string itemId)
        {
            lock (_queue)
            {
                return _queue.FirstOrDefault(o => o.TableName == tableName && o.ItemId == itemId);
            }
        }

        private void RequireQueued(MobileServiceTableOperation operation)
        {
            lock (_queue)
            {
                if (!_queue.Contains(operation))
                {
                    throw new InvalidOperationException("The operation is no longer in the queue.");
                }
            }
        }

        private async Task EnqueueAsync(MobileServiceTableOperationKind kind, string tableName, string itemId, JObject item)
        {
            MobileServiceTableOperation operation;
            lock (_queue)
            {
                operation = new MobileServiceTableOperation(Guid.NewGuid().ToString(), ++_sequence, kind, tableName, itemId, (JObject)item.DeepClone(), _client);
                _queue.Add(operation);
            }
            await SaveAsync(operation).ConfigureAwait(false);
        }

        private Task SaveAsync(MobileServiceTableOperation operation)
        {
            return Store.UpsertAsync(OperationsTable, new[] { operation.ToStoreRow() });
        }

        private async Task RemoveAsync(MobileServiceTableOperation operation)
        {
            lock (_queue)
            {
                _queue.Remove(operation);
            }
            await Store.DeleteAsync(OperationsTable, new[] { operation.Id }).ConfigureAwait(false);
        }

        #endregion

        private static string RequireId(JObject item)
        {
            var id = (string)item?[MobileServiceSystemColumns.Id];
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("The item must have an id.", nameof(item));
            }
            return id;
        }

        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException("SyncContext is not yet initialized.");
            }
        }

        private async Task WithLocalLockAsync(Func<Task> action)
        {
            EnsureInitialized();
            await _localLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await action().ConfigureAwait(false);
            }
            finally
            {
                _localLock.Release();
            }
        }

        public void Dispose()
        {
            Store?.Dispose();
        }
    }
}
