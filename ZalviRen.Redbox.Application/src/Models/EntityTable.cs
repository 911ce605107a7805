using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using System.Collections.Concurrent;
using ZalviRen.Redbox.Application.Interfaces;
using Newtonsoft.Json;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using Conditions;


namespace ZalviRen.Redbox.Application.Models
{
    public class EntityTable<ET, AT> : IEnumerable<AT> where ET : CloudEntityBase<AT> where AT : ApplicationTypeBase<ET>
    {
        /// <summary>
        /// Event fires when SyncState changes
        /// </summary>
        public event Action<bool> SyncStateChanged = _ => { };
        /// <summary>
        /// Event given to parent object for change updates
        /// </summary>
        public event Action<List<AT>> EntriesAddedOrUpdated = _ => { };

        /// <summary>
        /// Event given to parent for deletion updates
        /// </summary>
        public event Action<List<string>> EntriesDeleted = _ => { };

        /// <summary>
        /// Easiest reference for a Table Log
        /// </summary>
        static readonly ILog Log = LogProvider.GetLogger($"EntityTable<{typeof(ET).Name}, {typeof(AT).Name}>");

        

        /// <summary>
        /// Get / Set if the client is synced with the cloud Table
        /// </summary>
        public bool IsSynced
        {
            get
            {
                return _isSynced;
            }
            protected set
            {
                if (_isSynced == value)
                {
                    return;
                }
                _isSynced = value;
                // Raised only on a real change of value, never for a repeated set.
                SyncStateChanged.Invoke(value);
            }
        }
        private bool _isSynced = false;

        /// <summary>
        /// Representation of cloud table
        /// </summary>
        public IMobileServiceSyncTable<ET> Table;
        protected MobileServiceClient Client;

        /// <summary>
        /// Sync timeout in ms
        /// </summary>
        public int SyncTimeout { get; set; } = 1600;

        protected bool MockOnly => Client == null;
        protected List<ET> CachedCollection = new List<ET>();

        //OData Query identifier, for partial sync
        protected string PrimaryQueryId;

        //Expression defining the rules for the query of a partial sync
        protected Expression<Func<ET, bool>> PrimaryQuery = _ => false;

        /// <summary>
        /// Default constructor
        /// </summary>
        public EntityTable()
        {
            // The parameterless constructor leaves Client null, so the table runs in mock mode and
            // is synced from the start.
            IsSynced = true;
        }

        /// <summary>
        /// Construct with a provided client
        /// </summary>
        /// <param name="client">Cloud client</param>
        public EntityTable(MobileServiceClient client)
        {
            Client = client;
            if (client != null)
            {
                Table = Client.GetSyncTable<ET>();
            }
            // With a null client the table is in mock mode but starts unsynced until SyncAsync is
            // called.
            IsSynced = false;
        }

        /// <summary>
        /// Mock this table to remove calls to cloud
        /// </summary>
        /// <param name="mockValues">List of existing values to populate table with</param>
        public void Mock(IEnumerable<AT> mockValues)
        {
            // Only allowed without a client, so mock data can never overwrite a cache backed by
            // the store.
            if (!MockOnly)
            {
                throw new ArgumentException("Cannot mock, cloud is live");
            }
            ReplaceCache(mockValues);
        }

        /// <summary>
        /// Defines the table in the given cloud store
        /// </summary>
        /// <param name="store">SQLite instance</param>
        public virtual void DefineTable(MobileServiceSQLiteStore store)
        {
            if (MockOnly)
            {
                return;
            }
            store.DefineTable<ET>();
        }

        /// <summary>
        /// Finds an item by it's cloudId
        /// </summary>
        /// <param name="id">cloudId</param>
        /// <returns>An item, if found</returns>
        public AT ById(string id)
        {
            // Throws KeyNotFoundException when the id is missing because completeness is enforced
            // by ByIds; First is only reached when exactly one match exists.
            return ByIds(new List<String>() { id }).First();
        }

        /// <summary>
        /// Return all items with cloudIds that correspond to the given Id array. Note: these ids must ALL be valid ids
        /// </summary>
        /// <param name="ids">Array of cloudIds</param>
        /// <param name="enforceCompleteness">enforce that all are found, or throw KeyException</param>
        /// <returns>IEnumerable of each item with all matching cloudIds</returns>
        public IEnumerable<AT> ByIds(IEnumerable<string> ids, bool enforceCompleteness = true)
        {
            // Lazily evaluated: the query runs against the cache both at Count below and again
            // when the result is enumerated, so a cache replaced between the calls gives different
            // results.
            var items = CachedCollection.Where(item => ids.Contains(item.Id));

            // Compares match count with id count, so duplicate ids in the input make the check
            // fail even when all exist; duplicate Ids in the cache would make it pass wrongly.
            if (enforceCompleteness && (items.Count() != ids.Count()))
            {
                throw new KeyNotFoundException("Could not find all specified entries by id");
            }

            return items.Select((ET e) => e.ToAppType());
        }

        /// <summary>
        /// Return all items with cloudIds that correspond to the given Id array. Note: these ids must ALL be valid ids
        /// </summary>
        /// <param name="ids">Array of cloudIds</param>
        /// <param name="enforceCompleteness">enforce that all are found, or throw KeyException</param>
        /// <returns>IEnumerable of each item with all matching cloudIds</returns>
        public Dictionary<string, AT> MappingByIds(IEnumerable<string> ids, bool enforceCompleteness = true)
        {
            // ToDictionary throws when two results share a CloudId.
            return ByIds(ids, enforceCompleteness).ToDictionary(item => item.CloudId);
        }

        /// <summary>
        /// Sync with the cloud, and read the derived ApplicationType as IEnumerable.
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<AT>> ReadAsync()
        {
            await SyncAsync(false, true, true).ConfigureAwait(false);
            return GetSafeAppTypeCache();
        }
        
        /// <summary>
        /// Sets the filter property for partial sync
        /// </summary>
        /// <param name="queryId">Query identifier</param>
        /// <param name="predicate">Expression predicate</param>
        public virtual void SetFilter(string queryId, Expression<Func<ET, bool>> predicate)
        {
            PrimaryQueryId = queryId;
            PrimaryQuery = predicate;
        }

        /// <summary>
        /// Purge all table contents from the local store
        /// </summary>
        /// <returns></returns>
        public async Task PurgeAsync()
        {
            if (MockOnly)
            {
                return;
            }
            // Passing force true discards pending local operations for this table along with its
            // rows.
            await Table.PurgeAsync(PrimaryQueryId ?? "purge", (string)null, true, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Purge table contents from the local store with specified id
        /// </summary>
        /// <param name="id">id to purge</param>
        /// <returns></returns>
        public async Task PurgeItemByIdAsync(string id)
        {
            if (!MockOnly)
            {
                var query = Table.Where(t => t.Id == id);
                await Table.PurgeAsync("purge", query, true, CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Syncs local and cloud table (if running in non-mock mode)
        /// </summary>
        /// <param name="requireCloud">Require that the cloud is reached</param>
        /// <param name="refreshCache">Refresh the local cache after pulling</param>
        /// <param name="partialSync">Pull only with the partial sync query</param>
        /// <param name="force">Callers' name for refreshCache</param>
        /// <param name="pushTokenRequests">Callers' name for requireCloud</param>
        /// <param name="purgeOutdatedEvents">Callers' name for refreshCache</param>
        /// <param name="ignoreInvalidSites">Callers' name for partialSync</param>
        /// <returns></returns>
        public async Task SyncAsync(bool requireCloud = false, bool refreshCache = true, bool partialSync = true, bool? force = null,
            bool? pushTokenRequests = null, bool? purgeOutdatedEvents = null, bool? ignoreInvalidSites = null)
        {                   
            requireCloud = pushTokenRequests ?? requireCloud;
            refreshCache = force ?? purgeOutdatedEvents ?? refreshCache;
            partialSync = ignoreInvalidSites ?? partialSync;

            if (MockOnly)
            {
                IsSynced = true;
                return;
            }

            await PushAsync(requireCloud).ConfigureAwait(false);

            // With partialSync requested but no PrimaryQueryId set, no pull happens and the cache
            // is not refreshed, yet IsSynced still becomes true.
            if (partialSync && PrimaryQueryId != null)
            {
                await PullAsync(PrimaryQueryId, PrimaryQuery, requireCloud, refreshCache).ConfigureAwait(false);
            }
            else if (!partialSync)
            {
                // A full pull passes a null query id, so the pull is not incremental, but it still
                // applies PrimaryQuery, which defaults to a predicate matching nothing.
                await PullAsync(null, PrimaryQuery, requireCloud, refreshCache).ConfigureAwait(false);
            }

            // Set after push and pull even when they failed and only logged, so IsSynced means a
            // sync was attempted.
            IsSynced = true;
        }

        /// <summary>
        /// Explicit push that requires the cloud
        /// </summary>
        /// <returns></returns>
        public async Task PushAsync()
        {
            await PushAsync(true).ConfigureAwait(false);
        }

        /// <summary>
        /// Push local changes to cloud
        /// </summary>
        /// <returns></returns>
        protected async Task PushAsync(bool requireCloud)
        {
            // Push is skipped while IsSynced is true; only local writes here set it back to false,
            // so changes made to the store elsewhere are not pushed by this table.
            if (MockOnly || IsSynced)
            {
                return;
            }

            try
            {
                if (requireCloud)
                {
                    await Client.SyncContext.PushAsync().ConfigureAwait(false);
                }
                else
                {
                    // SyncTimeout is in milliseconds; with the default 1600 the push is cancelled
                    // after 1.6 s and surfaces as TaskCanceledException, handled below as offline.
                    CancellationTokenSource cts = new CancellationTokenSource(SyncTimeout);
                    await Client.SyncContext.PushAsync(cts.Token).ConfigureAwait(false);
                }                
            }
            catch (MobileServiceInvalidOperationException e)
            {
                AppAnalytics.TrackException(e, "MS Invalid Operation", category: "PushAsync");
                Log.Error($"Failed to push table: {e.ToString()}");
            }
            catch (MobileServicePushFailedException e)
            {
                AppAnalytics.TrackException(e, "MS Push Failed", new Dictionary<string, string>()
                {
                    ["errorCount"] = e.PushResult.Errors.Count.ToString(),
                }, category: "PushAsync");
                foreach (var error in e.PushResult.Errors)
                {
                    Log.Error($"Failed to push: {error.Result}");
                }
                Log.Error($"Failed to push table: {e.ToString()}");
            }
            catch (TaskCanceledException)
            {
                Log.Info($"{DateTime.Now}: Pushing table timed out, assuming offline...");
            }
            catch (Exception e)
            {
                AppAnalytics.TrackException(e, "Unknown error", category: "PushAsync");
                Log.Error($"Unknown error pushing table: {e.ToString()}");
            }
        }

        /// <summary>
        /// Pull from cloud to cache
        /// </summary>
        /// <param name="queryId">identifier of a partial sync query</param>
        /// <param name="filterPredicate">expression for partial sync. if it exists, queryId should too</param>
        /// <param name="requireCloud">require that pull completes or throws exception</param>
        /// <returns></returns>
        protected virtual async Task PullAsync(string queryId = null, Expression<Func<ET, bool>> filterPredicate = null, bool requireCloud = false, bool refreshCache = true)
        {
            if (MockOnly)
            {
                return;
            }

            try
            {
                // A null predicate pulls every record; PullAsync in SyncAsync always receives
                // PrimaryQuery, so this branch applies only to direct calls.
                IMobileServiceTableQuery<ET> query = (filterPredicate == null) ? Table.Where(item => true) : Table.Where(filterPredicate);

                if (requireCloud)
                {
                    await Table.PullAsync(queryId, query).ConfigureAwait(false);
                }
                else
                {
                    CancellationTokenSource cts = new CancellationTokenSource(SyncTimeout);
                    await Table.PullAsync(queryId, query, cts.Token).ConfigureAwait(false);
                }
            }
            catch (MobileServiceInvalidOperationException e)
            {
                AppAnalytics.TrackException(e, "MS Invalid Operation", category: "PullAsync");
                Log.Error($"Failed to pull table: {e.ToString()}");
            }
            catch (MobileServicePushFailedException e)
            {
                AppAnalytics.TrackException(e, "MS Push Failed", category: "PullAsync");
                Log.Error($"Failed to pull table: {e.PushResult}");
            }
            catch (TaskCanceledException)
            {
                Log.Info($"{DateTime.Now}: Pulling table timed out, assuming offline...");
            }
            catch (HttpRequestException e)
            {
                AppAnalytics.TrackException(e, "Http Request error", category: "PullAsync");
                Log.Error("Failed to request table: " + e.ToString());
                // Only HTTP and unknown errors are rethrown when the cloud is required; timeouts
                // and Mobile Services errors are always swallowed.
                if (requireCloud)
                {
                    throw e;
                }
            }
            catch (Exception e)
            {
                AppAnalytics.TrackException(e, "Unknown error", category: "PullAsync");
                Log.Error($"Unknown error pulling table: {e.ToString()}");
                if (requireCloud)
                {
                    throw e;
                }
            }
            finally
            {
                // The cache is refreshed from the local store even after a failed pull, so
                // listeners still see the current local contents.
                if (refreshCache)
                {
                    await RefreshCache();
                }
            }
        }

        /// <summary>
        /// Add an entity converted from the given ApplicationType
        /// </summary>
        /// <param name="item">ApplicationType item</param>
        /// <param name="andSync">Sync the local db with the cloud</param>
        /// <returns></returns>
        public virtual async Task<AT> AddAsync(AT item, bool andSync = false)
        {
            if (MockOnly)
            {
                // In mock mode a new GUID is assigned as CloudId and nothing is persisted; any
                // existing CloudId is overwritten.
                item.CloudId = Guid.NewGuid().ToString();
            }
            else
            {
                ET entity = item.ToEntityType();
                await Table.InsertAsync(entity).ConfigureAwait(false);
                // The app item is rebuilt from the entity after insert so the caller gets the
                // values the store assigned, such as the Id.
                item = entity.ToAppType();
                IsSynced = false;
            }
            UpdateCache(item);

            if (andSync)
            {
                await SyncAsync(false, true, true).ConfigureAwait(false);
            }
            return item;
        }

        /// <summary>
        /// Update an item in the local Db with the matching CloudId to the item.
        /// </summary>
        /// <param name="localItem">Item in local memory</param>
        /// <param name="andSync">Sync local and cloud</param>
        /// <param name="save">Other versions' name for andSync</param>
        /// <param name="shouldValidate">Other versions' name for andSync: check the item against the cloud</param>
        /// <param name="overwriteLocalChanges">On a version conflict the server copy replaces the local item; when false the local item is kept</param>
        /// <returns></returns>
        public async Task UpdateAsync(AT localItem, bool andSync = false, bool save = false, bool shouldValidate = false, bool overwriteLocalChanges = true)
        {
            andSync = andSync || save || shouldValidate;
            if (!MockOnly)
            {
                ET item = localItem.ToEntityType();
                try
                {
                    await Table.UpdateAsync(item).ConfigureAwait(false);
                }
                catch (MobileServicePreconditionFailedException<AT> e)
                {
                    // Conflict encountered, retry
                    AT serverTodoItem = e.Item;
                    // When the local version is greater the local item takes the server version
                    // and is retried without andSync; the retry can recurse again if the conflict
                    // repeats. Otherwise the server copy replaces the local item, which is then
                    // written to the cache below.
                    if (localItem.Version > serverTodoItem.Version)
                    {
                        localItem.Version = serverTodoItem.Version;
                        await UpdateAsync(localItem).ConfigureAwait(false);
                    }
                    else if (overwriteLocalChanges)
                    {
                        // Overwrite local todo item with one from remote store
                        localItem = e.Item;
                    }
                }
                // Marks the table unsynced even when the update was discarded in favour of the
                // server copy, so the next SyncAsync pushes.
                IsSynced = false;
            }
            UpdateCache(localItem);

            if (andSync)
            {
                await SyncAsync(false, true, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Update items in the local Db with the matching CloudIds to the items.
        /// </summary>
        /// <param name="items">Items in local memory</param>
        /// <param name="andSync">Sync local and cloud</param>
        /// <returns></returns>
        public async Task UpdateAsync(IEnumerable<AT> items, bool andSync = false)
        {
            foreach (AT item in items)
            {
                await UpdateAsync(item).ConfigureAwait(false);
            }

            if (andSync)
            {
                await SyncAsync(false, true, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Remove a single item from the local database and cloud config state
        /// </summary>
        /// <param name="key">Id to remove from cache</param>
        /// <param name="andSync">Sync local and cloud</param>
        /// <returns></returns>
        public async Task DeleteAsync(string key, bool andSync = false)
        {
            int itemIndex = CachedCollection.FindIndex(i => i.Id == key);
            if (itemIndex == -1)
            {
                throw new ArgumentException($"Item did not exist with key: {key}");
            }

            if (!MockOnly)
            {
                ET existingItem = CachedCollection[itemIndex];
                // counter is 1 only when the first delete threw InvalidOperationException; in that
                // case one sync is run and the delete is tried once more.
                int counter = 0;
                try
                {
                    // Awaited without ConfigureAwait(false), unlike the other store calls, so the
                    // continuation resumes on the captured context.
                    await Table.DeleteAsync(existingItem);
                    IsSynced = false;
                }
                catch (InvalidOperationException)
                {
                    counter = 1;
                }

                if (counter == 1)
                {
                    try
                    {
                        // Sync is run before the retry so the local store can catch up with
                        // pending operations; if the retry also fails it is only logged and the
                        // item is still removed from the cache below.
                        await SyncAsync(false, true, true).ConfigureAwait(false);
                        await Table.DeleteAsync(existingItem);
                        IsSynced = false;
                    }
                    catch (InvalidOperationException e)
                    {
                        AppAnalytics.TrackException(e, "Invalid operation", new Dictionary<string, string>()
                        {
                            ["tableName"] = Table.TableName,
                            ["itemId"] = key
                        }, "DeleteAsync");
                        Log.Error($"DeleteAsync failed: " + e.ToString());
                    }
                }
            }

            // The cache entry is removed in every path that reaches here, including when the store
            // delete failed twice.
            RemoveFromCache(key);
            
            if (andSync)
            {
                await SyncAsync(false, true, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Remove items from the local database and cloud config state
        /// </summary>
        /// <param name="keys">Ids to remove from cache</param>
        /// <param name="andSync">Sync local and cloud</param>
        /// <returns></returns>
        public async Task DeleteAsync(IEnumerable<string> keys, bool andSync = false)
        {
            foreach (string key in keys)
            {
                await DeleteAsync(key).ConfigureAwait(false);
            }

            if (andSync)
            {
                await SyncAsync(false, true, true).ConfigureAwait(false);
            }
        }

        //IEnumerator

        private IEnumerable<AT> GetSafeAppTypeCache()
        {
            // Converts each entity on every enumeration so callers get fresh app objects; the list
            // is not copied, so replacing the cache during enumeration keeps the old list but
            // modifying it would throw.
            foreach (var entity in CachedCollection)
            {
                yield return entity.ToAppType();
            }
        }

        public IEnumerator<AT> GetEnumerator()
        {
            return GetSafeAppTypeCache().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetSafeAppTypeCache().GetEnumerator();
        }
        #region Cache Functions

        /// <summary>
        /// Reset local
        /// </summary>
        public void ClearCache()
        {
            // Replaces the list without raising EntriesDeleted, unlike RemoveFromCache.
            CachedCollection = new List<ET>();
        }
        public async Task RefreshCache()
        {
            // A mocked table has no local store; its cache is the mocked data.
            if (MockOnly)
            {
                return;
            }
            // Reads from the local store, not the cloud, filtered by PrimaryQuery; with the
            // default predicate the cache becomes empty and every cached item is reported deleted.
            IMobileServiceTableQuery<ET> query = Table.Where(PrimaryQuery);
            var content = await Table.ReadAsync(query);
            ReplaceCache(content);
        }

        /// <summary>
        /// Replace local item cache with another
        /// </summary>
        /// <param name="newCache">Cache to overwrite current cache with</param>
        protected void ReplaceCache(IEnumerable<AT> newCache)
        {
            ReplaceCache(newCache.Select(i => i.ToEntityType()));
        }

        protected void ReplaceCache(IEnumerable<ET> newCache)
        {
            // Snapshot of the old cache keyed by Id; ToDictionary throws ArgumentException on a
            // duplicate Id in either the old or the new collection.
            var existingIds = CachedCollection.ToArray().ToDictionary(i => i.Id);
            var newIds = newCache.ToDictionary(i => i.Id);

            //Reset the collection
            var idsToDrop = existingIds.Keys.Except(newIds.Keys).ToList();
            // Ids to drop must be computed before the cache is swapped, since they come from the
            // old contents; events are raised only after the swap, so handlers see the new cache.
            CachedCollection = newCache.ToList();

            //Report any deletions
            if (idsToDrop.Count > 0)
            {
                EntriesDeleted.Invoke(idsToDrop);
            }

            //Report added or changed
            List<AT> addedOrChanged = new List<AT>();
            foreach (string idInNewCache in newIds.Keys)
            {
                AT appEntity = newIds[idInNewCache].ToAppType();

                //Does this not exist?
                if (!existingIds.ContainsKey(idInNewCache))
                {
                    addedOrChanged.Add(appEntity);                    
                }
                //Has it changed?
                else if (existingIds[idInNewCache].GetHashCode() != newIds[idInNewCache].GetHashCode())
                {
                    addedOrChanged.Add(appEntity);
                }
            }

            //Report adds and changes
            if (addedOrChanged.Count > 0)
            {
                // Only the first item is tested for IProductType; the cast in the grouping assumes
                // every item in the batch implements it, otherwise it throws InvalidCastException.
                if (addedOrChanged.First() is IProductType)
                {
                    // One EntriesAddedOrUpdated call is raised per ProductType group, so a handler
                    // may be called several times for one replace.
                    var prodTypeGroups = addedOrChanged.GroupBy(obj => ((IProductType)obj).ProductType);
                    foreach (var grpByProdType in prodTypeGroups)
                    {
                        EntriesAddedOrUpdated.Invoke(grpByProdType.ToList());
                    }
                }
                else 
                {
                    EntriesAddedOrUpdated.Invoke(addedOrChanged);
                }
            }
        }

        /// <summary>
        /// Update or add items in the local cache
        /// </summary>
        /// <param name="items"></param>
        protected void UpdateCache(IEnumerable<AT> items)
        {
            UpdateCache(items.Select(i => i.ToEntityType()));
        }

        /// <summary>
        /// Update or add items in the local cache
        /// </summary>
        /// <param name="items"></param>
        protected void UpdateCache(IEnumerable<ET> items)
        {
            var cacheOverwrite = items.ToList();
            foreach (var cachedValue in CachedCollection.ToArray())
            {
                // Incoming items win over cached items with the same Id; cached items not
                // mentioned are kept, so the result is a merge, and ReplaceCache then reports only
                // the incoming ones as added or changed.
                if (!cacheOverwrite.Any(newItem => newItem.Id == cachedValue.Id))
                {
                    cacheOverwrite.Add(cachedValue);
                }
            }
            ReplaceCache(cacheOverwrite);
        }

        /// <summary>
        /// Update or add items in the local cache
        /// </summary>
        /// <param name="item"></param>
        protected void UpdateCache(ET item)
        {
            UpdateCache(new ET[] { item });
        }

        /// <summary>
        /// Update or add items in the local cache
        /// </summary>
        /// <param name="item"></param>
        protected void UpdateCache(AT item)
        {
            UpdateCache(new AT[] { item });
        }

        /// <summary>
        /// Remove items from the local cache
        /// </summary>
        /// <param name="ids"></param>
        protected void RemoveFromCache(IEnumerable<string> ids)
        {
            List<ET> newCache = new List<ET>();
            HashSet<string> idsToRemove = new HashSet<string>();
            foreach (var cachedValue in CachedCollection.ToArray())
            {
                // Uses FirstOrDefault with a null check, so a null id in the list never matches
                // and a cached item with a null Id is always kept.
                var matchingId = ids.FirstOrDefault(id => id == cachedValue.Id);
                if (matchingId == null)
                {
                    newCache.Add(cachedValue);
                    continue;
                }
                // HashSet keeps each removed id once even when the caller passes duplicates.
                idsToRemove.Add(matchingId);
            }
            CachedCollection = newCache;
            if (idsToRemove.Count > 0)
            {
                EntriesDeleted.Invoke(idsToRemove.ToList());
            }
        }

        protected void RemoveFromCache(string id)
        {
            RemoveFromCache(new string[] { id });
        }

        #endregion
    }
}
