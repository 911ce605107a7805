/*
 * Declares the asynchronous web service contract: creating sites, requesting more network
 * addresses and group ids, user, token and version lookups, authentication and log-out, and
 * fetching tuning constants, firmware filters, id mappings and a compliance report as bytes.
 * Implementations also expose OnWait and OnComplete events for callers to subscribe to.
 */
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.WebApiTypes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application
{
    /// <summary>
    /// A handler that takes no arguments and returns nothing, while IWebApi's own events use
    /// Action.
    /// </summary>
    public delegate void AzureApiEventHandler();

    /// <summary>
    /// Environment selector numbered 0 to 3 in the order Fw, Dev, Sqa, Prod.
    /// </summary>
    public enum EnvFlags
    {
        Fw = 0,
        Dev = 1,
        Sqa = 2,
        Prod = 3
    }

    public interface IWebApi
    {
        event Action OnWait;
        event Action OnComplete;

        Task RequestMoreNetworkAddresses(string siteId, Guid userMobileId);
        Task RequestMoreGroupIds(string siteId, Guid userMobileId);
        Task CreateSite(int userId, Models.ApplicationTypes.Site newSite);

        Task<UserInfo> GetUserInfo(string emailAddress);
        Task<SiteTokensPackage> GetSiteTokens(string siteId);
        Task LogOut();
        Task<VersionInfo> GetVersionInfo();

        /// <summary>
        /// userUuid defaults to null, so callers may omit it and pass only scopes, authority and
        /// policy.
        /// </summary>
        Task<string> Authenticate(string[] scopes, string authority, string policy, string userUuid = null);
        Task<LogAccessInfo> GetLogUriAndFileSizeLimitMB();
        Task<EdgeDeviceDiscoveryConstants> GetAutoChannelParameters();
        Task<int> GetMinimumRfChannelScanResultsSampleCount();
        Task<RssiThreshold> GetRssiThreshold();
        Task<SyncTimingConstants> GetSyncTimingParameters();
        Task<Guid> GetUserMobileDeviceId(int userId, string version);
        Task<FirmwareRepositoryFilter> GetFirmwareFilterOverride();
        /// <summary>
        /// The start address is a type from the ZalviRen.nLight.Ids namespace.
        /// </summary>
        Task<ZalviRen.nLight.Ids.NetworkAddress> GetReservedAddressStart();
        Task<Dictionary<string, string>> GetDeviceIdNameMapping();
        Task<byte[]> GetComplianceReport(string siteKey, string userProfile);
        Task<Dictionary<string, Dictionary<string, string>>> GetCiCodeMappings();
    }
}
