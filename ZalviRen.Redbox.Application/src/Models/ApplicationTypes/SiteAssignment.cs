/*
 * Holds one user's assignment to a site, with its expiry time and two banks from which network
 * addresses and group ids are reserved. Callers draw ids through the GetNext methods, and
 * ToEntityType flattens the assignment, with its banks serialized to strings, into the entity
 * form.
 */
using System;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.nLight.Ids;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public class SiteAssignment : ApplicationTypeBase<Models.EntityTypes.SiteAssignment>
    {
        public int UserId {get; set; }

        public string SiteCloudId { get; set; }

        public override long Version{ get; set; }

        public ReservedJsonHexIdSet NetworkAddressBank{ get; set; }

        public ReservedJsonHexIdSet GroupIdBank { get; set; }



        public DateTime ExpiresAfter {  get; set;  }
        public Boolean IsExpired
        {
            get
            {
                // An assignment counts as expired at the exact moment ExpiresAfter is reached.
                // DateTime.CompareTo compares ticks only, so ExpiresAfter is treated as if it were
                // UTC whatever its Kind.
                return ExpiresAfter.CompareTo(DateTime.UtcNow) <= 0;
            }
        }

        /// <summary>
        /// Each call asks the bank for its next reservation and wraps the raw value in the id type.
        /// </summary>
        public NetworkAddress GetNextNetworkAddress()
        {
            return new NetworkAddress(NetworkAddressBank.ReserveNext());
        }
        public GroupId GetNextGroupId()
        {
            return new GroupId(GroupIdBank.ReserveNext());
        }
        public override string ToString()
        {
            return $"[SiteAssignment: UserId={UserId}, SiteCloudId={SiteCloudId}, NetworkAddressBank={NetworkAddressBank}, GroupIdBank={GroupIdBank}, ExpiresAfter={ExpiresAfter}, CloudId={CloudId}]";
        }

        /// <summary>
        /// Both banks are serialized using the current user's mobile device id, and the numeric
        /// Version is turned into a string timestamp.
        /// </summary>
        public override EntityTypes.SiteAssignment ToEntityType()
        {
            return new EntityTypes.SiteAssignment
            {
                Id = CloudId,
                UserId = this.UserId,
                SiteKey = this.SiteCloudId,
                SerializedNetworkAddressBank = NetworkAddressBank.ToString(App.GetInstance.Models.CurrentUserMobileDeviceId),
                SerializedGroupIdBank = GroupIdBank.ToString(App.GetInstance.Models.CurrentUserMobileDeviceId),
                ExpiresAfter = ExpiresAfter,
                Version = Utils.Bits.BitHelper.TimestampToString(Version)
            };
        }
    }
}
