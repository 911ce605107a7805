/*
 * Maps a zone record read from cloud JSON (label, site key, group key and version string) onto the
 * application-side Deprecated_Zone. It also supplies text and hash forms of the raw record.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
    public class Deprecated_Zone : CloudEntityBase<ApplicationTypes.Deprecated_Zone>
    {
        [JsonProperty("label")]
        public string Name { get; set; }
        [JsonProperty("siteKey")]
        public string SiteCloudId { get; set; }
        [JsonProperty("groupKey")]
        public string GroupCloudId { get; set; }
        [JsonProperty("version")]
        public override string Version { get; set; }

        /// <summary>
        /// Copies the fields across one to one; only Version changes form, going from the cloud
        /// string to a timestamp through StringToTimeStamp.
        /// </summary>
        public override ApplicationTypes.Deprecated_Zone ToAppType()
        {
            return new ApplicationTypes.Deprecated_Zone
            {
                CloudId = Id,
                Name = Name,
                SiteCloudId = SiteCloudId,
                GroupCloudId = GroupCloudId,
                Version = Version.StringToTimeStamp()
            };
        }

        public override string ToString() => $"[Zone: Name={Name}, SiteCloudId={SiteCloudId}, GroupCloudId={GroupCloudId}, Id={Id}]";

        /// <summary>
        /// Folds Name, SiteCloudId, GroupCloudId, Id and Version together with the multiplier 31,
        /// counting a null field as 0. With all five null the result is 31^5 = 28629151.
        /// </summary>
        public override int GetHashCode()
        {
            const int key = 31;
            var hashCode = 1;
            hashCode = hashCode * key + (Name?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (SiteCloudId?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (GroupCloudId?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (Id?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (Version?.GetHashCode() ?? 0);
            return hashCode;
        }
    }
}
