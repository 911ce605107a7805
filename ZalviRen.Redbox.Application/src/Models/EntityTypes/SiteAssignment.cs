/*
 * Represents a user's assignment to a site as stored in the cloud, with an expiry date and two
 * serialized banks of reserved IDs, one for network addresses and one for group IDs. Converting it
 * parses both banks for the current user's mobile device. It then writes the re-serialized text
 * back into this entity, so conversion also updates the object it is called on.
 */
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.Bits;
using Newtonsoft.Json;
using System;

namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
#pragma warning disable CS0618 // Type or member is obsolete
    public class SiteAssignment : CloudEntityBase<ApplicationTypes.SiteAssignment>
    {
        [JsonProperty("USER_ID")]
        public int UserId { get; set; }
        [JsonProperty("siteKey")]
        public string SiteKey { get; set; }
        /// <summary>
        /// The older bank keys stay bound to their JSON names, but nothing in this class reads
        /// them; ToAppType uses only the ByUserMobileId keys below.
        /// </summary>
        [JsonProperty("networkAddressBank")]
        [Obsolete("This property is/should not being used anymore.")]
        public string DeprecatedSerializedNetworkAddressBank { get; set; }
        [JsonProperty("groupIdBank")]
        [Obsolete("This property is/should not being used anymore.")]
        public string DeprecatedSerializedGroupIdBank { get; set; }
        [JsonProperty("networkAddressBankByUserMobileId")]
        public string SerializedNetworkAddressBank { get; set; }
        [JsonProperty("groupIdBankByUserMobileId")]
        public string SerializedGroupIdBank { get; set; }
        [JsonProperty("expirationDate")]
        public DateTime ExpiresAfter { get; set; }
        [JsonProperty("version")]
        public override string Version { get; set; }

        public override string ToString()
        {
            return $"[SiteAssignment: UserId={UserId}, SiteKey={SiteKey}, SerializedNetworkAddressBank={SerializedNetworkAddressBank}, SerializedGroupIdBank={SerializedGroupIdBank}, ExpiresAfter={ExpiresAfter}]";
        }

        public override ApplicationTypes.SiteAssignment ToAppType()
        {
            // Both banks are parsed against the device ID held by the application's models, so
            // that ID must already be set before conversion. The same ID is used to re-serialize
            // them just below.
            var networkAddressBank = ReservedJsonHexIdSet.FromString(SerializedNetworkAddressBank, App.GetInstance.Models.CurrentUserMobileDeviceId);
            var groupIdBank = ReservedJsonHexIdSet.FromString(SerializedGroupIdBank, App.GetInstance.Models.CurrentUserMobileDeviceId);

            // Replaces the stored strings with the parsed sets rendered for that device. This
            // changes GetHashCode whenever the stored text differed from this form.
            SerializedNetworkAddressBank = networkAddressBank.ToString(App.GetInstance.Models.CurrentUserMobileDeviceId);
            SerializedGroupIdBank = groupIdBank.ToString(App.GetInstance.Models.CurrentUserMobileDeviceId);

            return new ApplicationTypes.SiteAssignment
            {
                CloudId = Id,
                UserId = UserId,
                SiteCloudId = SiteKey,
                NetworkAddressBank = networkAddressBank,
                GroupIdBank = groupIdBank,
                ExpiresAfter = ExpiresAfter,
                Version = Version.StringToTimeStamp()
            };
        }

        /// <summary>
        /// Leaves out Id and both deprecated banks; SiteKey, the two current serialized banks,
        /// UserId, ExpiresAfter and Version are combined with the multiplier 31.
        /// </summary>
        public override int GetHashCode()
        {
            const int key = 31;
            var hashCode = 1;
            hashCode = hashCode * key + (SiteKey?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (SerializedNetworkAddressBank?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (SerializedGroupIdBank?.GetHashCode() ?? 0);
            hashCode = hashCode * key + UserId.GetHashCode();
            hashCode = hashCode * key + ExpiresAfter.GetHashCode();
            hashCode = hashCode * key + (Version?.GetHashCode() ?? 0);
            return hashCode;
        }
#pragma warning restore CS0618 // Type or member is obsolete
    }
}
