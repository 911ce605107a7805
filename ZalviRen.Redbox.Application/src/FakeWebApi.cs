using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.WebApiTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UserAction = ZalviRen.Redbox.Application.Models.WebApiTypes.UserAction;

namespace ZalviRen.Redbox.Application
{
    /// <summary>
    /// Provides a dummy web api, for offline devices, demo mode, etc.
    /// </summary>
    public class FakeWebApi : IWebApi
    {
        private static readonly ILog Log = LogProvider.For<FakeWebApi>();

        #region Site

        /// <summary>
        /// Requests that a site assignment in the cloud receive more network addresses for its bank.
        /// </summary>
        /// <param name="siteId">The cloud id of the site whose assignment for the user is to receive more network addresses.</param>
        /// <param name="userMobileId">The cloud device id for the user's mobile device.</param>
        public async Task RequestMoreNetworkAddresses(string siteId, Guid userMobileId)
        {
            // Completes asynchronously on the thread pool so callers see the same await shape as
            // the real service; the continuation need not return to the caller's context.
            await Task.Run(() => { }).ConfigureAwait(false);

            try
            {
                // Single throws when no assignment or more than one assignment has this site id,
                // so each site must have exactly one fake assignment; userMobileId plays no part
                // in the match.
                Configuration.Mocks.FakeSiteAssignments.Single(sa => String.Equals(sa.SiteCloudId, siteId))
                    .NetworkAddressBank
                    .RecklesslyAddMoreFakeIds(200);
            }
            catch (Exception exc)
            {
                Log.Error($"Exception attempting to add NetworkAddresses for site {siteId}. ex: {exc}");
                // Rethrown after logging so the caller sees the same failure it would get from the
                // cloud.
                throw;
            }
        }

        /// <summary>
        /// Requests that a site assignment in the cloud receive more group ids for its bank.
        /// </summary>
        /// <param name="siteId">The cloud id of the site whose assignment for the user is to receive more group ids.</param>
        /// <param name="userMobileId">The cloud device id for the user's mobile device.</param>
        public async Task RequestMoreGroupIds(string siteId, Guid userMobileId)
        {
            await Task.Run(() => { }).ConfigureAwait(false);

            try
            {
                // Same lookup rule as for network addresses: exactly one assignment per site id,
                // otherwise Single throws.
                Configuration.Mocks.FakeSiteAssignments.Single(sa => String.Equals(sa.SiteCloudId, siteId))
                    .GroupIdBank
                    .RecklesslyAddMoreFakeIds(50);
            }
            catch (Exception exc)
            {
                Log.Error($"Exception attempting to add GroupIDs for site {siteId}. ex: {exc}");
                throw;
            }
        }

        /// <summary>
        /// Returns the same fixed contractor profile whatever email is given, with view access to
        /// diagnostics and edit access to RF channel and VLC randomization.
        /// </summary>
        public async Task<UserInfo> GetUserInfo(string emailAddress)
        {
            await Task.Run(() => { }).ConfigureAwait(false);

            UserInfo mockUserInfo = new UserInfo
            {
                UserId = CloudMocks.DefaultUserId,
                UserName = "Contractor",
                AssignedSiteCount = 1,
                IsActive = true,
                UserActions = new List<UserAction>()
                {
                    new UserAction() { Action = UserActionType.Diagnostics, Access = UserAccessType.View, Description = "Device diagnostic data is visible."},
                    new UserAction() { Action = UserActionType.RfChannel, Access = UserAccessType.Edit, Description = "Device RF channel edits allowed."},
                    new UserAction() { Action = UserActionType.VlcRandom, Access = UserAccessType.Edit, Description = "Device VLC randomization edits allowed."}
                }
            };

            return mockUserInfo;
        }

        /// <summary>
        /// Adds the site and a matching assignment to the in-memory mocks, so later lookups by
        /// CloudId find exactly one of each.
        /// </summary>
        public async Task CreateSite(int userId, Site newSite)
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            // Assign CloudId and PanId
            newSite.CloudId = Guid.NewGuid().ToString();
            // The PanId can't be all zeros
            newSite.PanId = new nLight.Ids.PanId((Configuration.Mocks.FakeSites.Count() + 1).ToString("D4"));

            // The PanId comes from the count before this add, so the first site gets "0001" and
            // the second "0002"; after a removal, a new site can reuse a PanId that is still held.
            Configuration.Mocks.FakeSites.Add(newSite);

            // Every new assignment gets fresh banks, network addresses "0001" to "00C9" and group
            // ids "0001" to "0033", and never expires.
            Configuration.Mocks.FakeSiteAssignments.Add(new SiteAssignment()
            {
                UserId = userId,
                SiteCloudId = newSite.CloudId,
                NetworkAddressBank = ReservedJsonHexIdSet.FromString(
                                                 @"{""id"":""00000000-0000-0000-0000-000000000000"",""low"":""0001"",""high"":""00C9""}", Guid.Empty),
                GroupIdBank = ReservedJsonHexIdSet.FromString(
                                                 @"{""id"":""00000000-0000-0000-0000-000000000000"",""low"":""0001"",""high"":""0033""}", Guid.Empty),
                ExpiresAfter = DateTime.MaxValue,
                CloudId = Guid.NewGuid().ToString()
            });
        }

        public async Task RemoveSite(Site siteToRemove)
        {
            await Task.Run(() => { }).ConfigureAwait(false);

            // The assignment is removed first; if that fails the method returns, and the site
            // stays in place without its assignment.
            try
            {
                SiteAssignment saMatch = Configuration.Mocks.FakeSiteAssignments.Single(sa => sa.SiteCloudId == siteToRemove.CloudId);
                Configuration.Mocks.FakeSiteAssignments.Remove(saMatch);
            }
            catch (Exception exc)
            {
                Log.Error($"Exception attempting to remove siteassignment for site {siteToRemove.Name}. ex: {exc}");
                // Errors here are logged and swallowed rather than rethrown, unlike the request
                // methods above.
                return;
            }

            try
            {
                // A failure here is only logged, which can leave the assignment already gone while
                // the site remains.
                Site siteMatch = Configuration.Mocks.FakeSites.Single(s => s.CloudId == siteToRemove.CloudId);
                Configuration.Mocks.FakeSites.Remove(siteMatch);
            }
            catch (Exception exc)
            {
                Log.Error($"Exception attempting to remove site {siteToRemove.Name}. ex: {exc}");
            }
        }

        /// <summary>
        /// Gets the site tokens package for a specific site.
        /// </summary>
        /// <param name="siteId">String format of site cloud ID of the site of interest.</param>
        /// <returns>The return value is the site tokens package.</returns>
        public async Task<SiteTokensPackage> GetSiteTokens(string siteId)
        {
            await Task.Run(() => { }).ConfigureAwait(false);

            // A new random package comes back on every call, whatever siteId is given, so tokens
            // do not match across calls.
            return SiteTokensPackage.Random();
        }

        #endregion

        #region General App Information

        /// <summary>
        /// Gets version information about the app and database.
        /// </summary>
        /// <returns> version information about the app and database.</returns>
        public async Task<VersionInfo> GetVersionInfo()
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            // Reports the running app version for both platforms so demo mode never asks for an
            // app update.
            return new VersionInfo()
            {
                // These are fake numbers that return what our current app version is
                LatestApplicationVersionIos = App.GetInstance.Version,
                LatestApplicationVersionDroid = App.GetInstance.Version,

                // This is a fake number for the demo mode database version
                LatestDatabaseVersion = Configuration.CloudSettings.CurrentDatabaseVersion
            };
        }

        #endregion

        #region Authentication

        /// <summary>
        /// Retrieves and ID token using the MSAL provider.
        /// </summary>
        /// <param name="scopes">Scopes to be passed to the id token request.</param>
        /// <param name="authority">The authority passed to the id token request.</param>
        /// <param name="policy">The policy passed to the id token request.</param>
        /// <param name="userUuid">If we want to use the saved user, then the uuid key for that user from the system keychain.</param>
        /// <returns>Returns an empty string.</returns>
        public async Task<string> Authenticate(string[] scopes, string authority, string policy, string userUuid = null)
        {
            await Task.Run(() => { }).ConfigureAwait(false);

            // Handlers added here do nothing and pile up on the events with each call.
            OnWait += () => { };
            OnComplete += () => { };

            // An empty string stands in for the token; callers must accept it in demo mode.
            return string.Empty;
        }

        /// <summary>
        /// Logs out of Azure AD
        /// </summary>
        public Task LogOut()
        {
            return Task.Run(() => { });
        }

        #endregion

        #region Cloud Parameters

        /// <summary>
        /// Gets the RF channel auto-scanning parameters.
        /// </summary>
        /// <returns>Returns the current rf channel auto-channel parameters.</returns>
        public async Task<EdgeDeviceDiscoveryConstants> GetAutoChannelParameters()
        {
            // Parsing an empty string gives the built-in parameters.
            await Task.Run(() => { }).ConfigureAwait(false);
            // The parameters returned by this method are without the user scan radius parameter applied

            return EdgeDeviceDiscoveryConstants.ApplyAutoChannelParameters(string.Empty);
        }

        /// <summary>
        /// Gets the log upload location and file size limit.
        /// </summary>
        /// <returns>Returns an empty log access info.</returns>
        public async Task<LogAccessInfo> GetLogUriAndFileSizeLimitMB()
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            return new LogAccessInfo();
        }

        /// <summary>
        /// We need to store this value in the Database file when a site is selected
        /// </summary>
        /// <returns>the number of data samples required to compute the most representative channel statistic value for a given RF channel.</returns>
        public async Task<int> GetMinimumRfChannelScanResultsSampleCount()
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            // Zero means no minimum sample count is required in demo mode.
            return 0;
        }

        /// <summary>
        /// Gets the RSSI threshold for filtering neighboring PAN messages.
        /// </summary>
        /// <returns>Returns the cloud RSSI threshold range.</returns>
        public async Task<RssiThreshold> GetRssiThreshold()
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            // Parsing an empty string gives the default threshold range.
            return RssiThreshold.Parse(string.Empty);
        }

        /// <summary>
        /// Gets the synchronization parameters specified in the cloud.
        /// </summary>
        /// <returns>Returns the sync timing parameter values for the cloud.</returns>
        public async Task<SyncTimingConstants> GetSyncTimingParameters()
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            // Parsing an empty string gives the default sync timings.
            return SyncTimingConstants.Parse(string.Empty);
        }

        /// <summary>
        /// Retrieves the GUID assigned to the indicated mobile device model and operating system version.
        /// </summary>
        /// <param name="userId">The cloud userID to verify for this model device id</param>
        /// <param name="version">The Version of the app so that we only have one iOS and one Android listed in the cloud</param>
        /// <returns>Returns the <see cref="Guid"/> assigned to the device; or empty guid, if none exists.</returns>
        public async Task<Guid> GetUserMobileDeviceId(int userId, string version)
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            // Guid.Empty is the "no device registered" result described above.
            return Guid.Empty;
        }

        /// <summary>
        /// Gets firmware image filter parameters specified in the cloud.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is expected to be called after the web api has been initialized.
        /// This has it's own default set up based on what versions we will actually have access to for updating
        /// </para>
        /// </remarks>
        public async Task<FirmwareRepositoryFilter> GetFirmwareFilterOverride()
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            List<string> ListForEmptyFirmwareUpdateService = new List<string>();
            // Empty filter strings and an empty list, so only the given repository address shapes
            // the filter.
            return FirmwareRepositoryFilter.Parse(string.Empty, string.Empty, ListForEmptyFirmwareUpdateService, "https://firmware-updates.example");
        }

        /// <summary>
        /// Gets the start of the reserved network address range.
        /// </summary>
        /// <returns>The default network address.</returns>
        public async Task<nLight.Ids.NetworkAddress> GetReservedAddressStart()
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            // Always starts reserved addresses at the built-in default id.
            return nLight.Ids.NetworkAddress.RedboxDefaultId;
        }

        /// <summary>
        /// Gets the device part number to marketing name mappings from the cloud.
        /// </summary>
        /// <returns>Returns the dictionary mapping device part number to marketing name.</returns>
        public async Task<Dictionary<string, string>> GetDeviceIdNameMapping()
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            // An empty mapping, so devices keep their part numbers with no marketing names.
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Get the compliance report for the given site from the cloud
        /// </summary>
        /// <param name="siteKey">Site unique identifier to select the sites for the report.</param>
        /// <param name="userProfile">Controls values presented in report.</param>
        /// <returns>Always null.</returns>
        public async Task<byte[]> GetComplianceReport(string siteKey, string userProfile)
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            return null;
        }

        /// <summary>
        /// Gets country/product code mappings to be used for the WRC
        /// </summary>
        /// <returns>Always null.</returns>
        public async Task<Dictionary<string, Dictionary<string, string>>> GetCiCodeMappings()
        {
            await Task.Run(() => { }).ConfigureAwait(false);
            return null;
        }


        #endregion

        #region Wait States

        /// <summary>
        /// Both events start with an empty handler, so raising them never hits a null delegate.
        /// </summary>
        public event Action OnWait = () => { }, OnComplete = () => { };

        #endregion
    }
}
