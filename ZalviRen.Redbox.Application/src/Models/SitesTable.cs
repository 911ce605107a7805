using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application.Models
{
    /// <summary>
    /// A locally cached set of cloud sites used to access the various
    /// nLightAir cloudId's.
    /// </summary>
    /// <remarks>
    /// The reason we're caching these is that we only want the client
    /// to have access to a few of the sites, not all of them.
    /// - We could store them into the LocalApplicationData later, but 
    /// for now we're just trying to get it to work.
    /// </remarks>
    public class SitesTable : EntityTable<Site, ApplicationTypes.Site>
    {
        /// <summary>
        /// Used only to report pull failures and timeouts.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<SitesTable>();

        /// <summary>
        /// Site IDs that should be calculated with a merged predicate.
        /// </summary>
        private HashSet<string> _siteIds = new HashSet<string>();

        public SitesTable(MobileServiceClient client)
        : base(client)
        {

        }

        /// <summary>
        /// Merges IDs with an or operation.
        /// </summary>
        /// <remarks>
        /// This will cause the primaryQueryId to change. This reduces the task to N Tasks.
        /// Using a shared Id is more efficient.
        /// </remarks>
        public void AddToFilter(string siteId)
        {
            // Changes here do not alter PrimaryQueryId. Only SetFilter generates a new query id.
            _siteIds.Add(siteId);
        }

        public void RemoveFromFilter(string siteId)
        {
            _siteIds.Remove(siteId);
        }

        /// <summary>
        /// This method exists to reset the filter on specific tables that use this filtering mechanism.
        /// </summary>
        /// <remarks>In some ways I read this as being a destructive operator, yet
        /// I don't have a better "value" word to name this with, and it also "sets" an immutable variable,
        /// with an rval reference assignment, which currently for all parameters is a no go.</remarks>
        /// <param name="siteIds"></param>
        public void SetFilter(IEnumerable<string> siteIds)
        {
            // The set is replaced rather than mutated, and a fresh random PrimaryQueryId is
            // assigned so state stored under the old id is not reused for a different set of
            // sites.
            _siteIds = new HashSet<string>(siteIds);
            var queryId = Guid.NewGuid(); 
            PrimaryQueryId = string.Format("sites: {0}", queryId);
        }

        /// <summary>
        /// Throw an exception as we don't support the base class method
        /// </summary>
        public override void SetFilter(string queryId, Expression<Func<Site, bool>> predicate)
        {
            // Sites are filtered only by Id through SetFilter, AddToFilter and RemoveFromFilter.
            // An expression filter would bypass the per-site query ids used in PullAsync.
            throw new NotSupportedException("The site table uses custom filtering. Provide IDs instead.");
        }

        /// <inheritdoc />
        /// <remarks>
        /// Because we are going to filter by Id, we can't filter with an expression, since the expression
        /// will not be the same for each set of ids, making pulling the most recent updated time from the local sqlite
        /// store to fail. If this is the case, we make multiple requests.
        ///
        /// This mostly seems to happen if adding and removing the service sites.
        /// </remarks>
        protected override async Task PullAsync(string queryId = null, Expression<Func<Site, bool>> filterPredicate = null,
            bool requireCloud = false, bool refreshCache = true)
        {
            // In mock mode nothing is pulled and the cache is left unchanged.
            if (MockOnly) {
                return;
            }

            try
            {
                // Two ways to get here, connecting or adding/ removing sites.
                // Connection covers the case where we get sites and apis.
                // This works because we wouldn't have any siteIds at that time to share the same query id,
                // but we'll have the same APIS, so each task would have a unique query id using the apis.
                // So if we added the apiIds, we'd be set.
                // The HashSet is smaller the more specific it gets, instead of predicates that get larger.
                // The queryId will always be null in this class since we are handling state internally.

                foreach(var siteId in _siteIds)
                {
                    // Each site gets its own stable query id, so the incremental pull state for a
                    // site stays valid however the set of sites changes.
                    var localSiteQueryId = string.Format("site:{0}", siteId);
                    var remoteSiteQuery = Table.Where(site => site.Id == siteId);
                    if (requireCloud)
                    {
                        // A null query id requests a full pull of the site instead of an
                        // incremental one. No timeout is applied here, so this call waits for the
                        // backend.
                        await Table.PullAsync((string)null, remoteSiteQuery).ConfigureAwait(false);
                    }
                    else
                    {
                        // I believe there may be a bug in the azure sdk where if it can't connect
                        // it never throws an exception, causing things to hang.
                        using (var cts = new CancellationTokenSource(800))
                        {
                            // There is also an overload to pullAsync if you know what to query. We would need to query the key/value store somehow.
                            await Table.PullAsync(localSiteQueryId, remoteSiteQuery, cts.Token).ConfigureAwait(false);
                        }
                    }
                }

                // The whole local table is read and filtered in memory, so rows for sites no
                // longer in the filter stay in the store but are left out of the cache.
                var sites = (await Table.ToListAsync().ConfigureAwait(false)).Where(site => _siteIds.Contains(site.Id));
                ReplaceCache(sites);
            }
            catch (MobileServiceInvalidOperationException ex)
            {
                AppAnalytics.TrackException(ex, "MS Invalid Operation");
                Log.Error($"Failed to pull table: {ex}");
            }
            catch (MobileServicePushFailedException ex)
            {
                AppAnalytics.TrackException(ex, "MS Push Failed");
                Log.Error($"Failed to pull table: {ex.PushResult}");
            }
            catch (TaskCanceledException)
            {
                // On a timeout the cache is not replaced, so callers keep the previously cached
                // sites.
                Log.Info("Timed out pulling sites table, assuming offline...");
                // Intentionally slim that we don't notify of the exception.
                // - The table would throw here if it wasn't refreshing from the local cache.
            }
            catch (HttpRequestException ex)
            {
                AppAnalytics.TrackException(ex, "Http Request error");
                Log.Error("Failed to request table: " + ex);
                // Only HTTP failures propagate, and only when a cloud result was required. Every
                // other failure is logged and swallowed, leaving the cache unchanged.
                if (requireCloud)
                    throw;
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Unknown error");
                Log.Error($"Unknown error pulling table: {ex}");
            }
        }
    }
}
