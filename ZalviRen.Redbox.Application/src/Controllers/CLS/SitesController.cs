/*
 * Handles site creation, edits, commissioning start and removal. Each action first records an
 * analytics event, then works through the WebApi, Sites and SiteAssignments members of Models.
 * Create and Delete re-sync the site and assignment collections after their changes.
 * StartCommissioning reports progress and its outcome through Respond messages, and turns two
 * network exception types into a failure message instead of letting them propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Microsoft.WindowsAzure.MobileServices;
using ZalviRen.Utils.Logging;

#pragma warning disable CS4014 // Call is not awaited - App Center Analytics

namespace ZalviRen.Redbox.Application.Controllers.CLS
{
    public class SitesController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<SitesController>();

        /// <inheritdoc />
        public SitesController(App app) : base(app)
        {
        }

        /// <summary>
        /// Adds a new site.
        /// </summary>
        /// <param name="site">The site to add.</param>
        public async Task Create(Site site)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
                {
                    { "siteName", site.Name }
                });

            // The caller's site object is changed in place before it is sent.
            site.ProductType = 2;

            // Call the API with the new site
            await Models.WebApi.CreateSite(Models.CurrentUserId, site).ConfigureAwait(false);

            // If development mock is being used, add mock site and assignment as that isn't handle by WebApi
            if (Configuration.UseCloud == false)
            {
                Models.SiteAssignments.Mock(Configuration.Mocks.FakeSiteAssignments);
                Models.Sites.Mock(Configuration.Mocks.FakeSites);
            }

            // Refresh data from the cloud
            await Models.SiteAssignments.SyncAsync(true, true, true).ConfigureAwait(false);
            await Models.Sites.SyncAsync(true, true, true).ConfigureAwait(false);
            await Models.SiteAssignments.SyncAsync(true, true, true).ConfigureAwait(false);
        }

        /// <summary>
        /// Updates a site.
        /// </summary>
        /// <param name="site">The updated site.</param>
        public async Task Update(Site site)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
                {
                    { "siteKey", site.CloudId }
                });

            // SingleOrDefault throws when more than one site has this CloudId. With no match the
            // result is null, and the next assignment throws NullReferenceException.
            var siteToUpdate = Models.Sites.SingleOrDefault(s => s.CloudId == site.CloudId);
            // Only these eight fields are copied; every other field of the stored site keeps its
            // value.
            siteToUpdate.Name = site.Name;
            siteToUpdate.Company = site.Company;
            siteToUpdate.Address = site.Address;
            siteToUpdate.City = site.City;
            siteToUpdate.State = site.State;
            siteToUpdate.Country = site.Country;
            siteToUpdate.ZipCode = site.ZipCode;
            siteToUpdate.Details = site.Details;

            await Models.Sites.UpdateAsync(siteToUpdate).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets up a site for commissioning (loads device data for that site).
        /// </summary>
        /// <param name="siteKey">The CloudId of the site ot commission.</param>
        public async Task StartCommissioning(string siteKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
                {
                    { "siteKey", siteKey }
                });

            // Each of the two caught exception types is tracked, answered with site:loadFailed and
            // returns early. Commissioning is therefore reported only on success, and other
            // exceptions reach the caller.
            try
            {
                // Each progress status from the load is forwarded to the client as
                // loading:statusUpdated.
                await Models.CLSSelectSiteAsync(
                    siteKey,
                    status => { Respond("loading:statusUpdated", new { status }); }).ConfigureAwait(false);
            }
            catch (MobileServiceInvalidOperationException mobileServiceInvalidOperationException)
            {
                AppAnalytics.TrackException(mobileServiceInvalidOperationException,
                    "Site loading failed",
                    new Dictionary<string, string>
                    {
                        { "siteKey", siteKey }
                    });

                Respond("site:loadFailed", new { siteKey });
                return;
            }
            catch (HttpRequestException httpRequestException)
            {
                AppAnalytics.TrackException(httpRequestException,
                    "Site loading failed",
                    new Dictionary<string, string>
                    {
                        { "siteKey", siteKey }
                    });

                Respond("site:loadFailed", new { siteKey });
                return;
            }

            // The success payload is the bare key string, while the failure payload is an object
            // with a siteKey property.
            Respond("site:commissioningStarted", siteKey);
        }

        /// <summary>
        /// Removes a site by updating its expiry.
        /// </summary>
        /// <param name="siteKey">The key for the site to remove.</param>
        public async Task Delete(string siteKey)
        {
            AppAnalytics.TrackEvent(new Dictionary<string, string>
                {
                    { "siteKey", siteKey }
                });

            // Nothing is deleted without a matching assignment; that case only logs.
            var assignment = Models.SiteAssignments.FirstOrDefault(assign => assign.SiteCloudId == siteKey);
            if (assignment != null)
            {
                // Will set site expiry
                await Models.Sites.DeleteAsync(siteKey).ConfigureAwait(false);

                // The assignment's expiry is set to the current UTC time and pushed, then both
                // collections are synced so local data reflects the removal.
                assignment.ExpiresAfter = DateTime.UtcNow;
                await Models.SiteAssignments.UpdateAsync(assignment).ConfigureAwait(false);
                await Models.SiteAssignments.SyncAsync(true, true, true).ConfigureAwait(false);
                await Models.Sites.SyncAsync(true, true, true).ConfigureAwait(false);
            }
            else
            {
                Log.Error("Missing site assignment for " + Models.CurrentSiteId);
            }
        }
    }
}
