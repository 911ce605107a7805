/*
 * Links a device's pole index to a zone within a site as a cloud record and converts it to the
 * application mapping, turning only the version string into a timestamp.
 */
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using Newtonsoft.Json;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
    public class ZoneToDeviceMapping : CloudEntityBase<ApplicationTypes.ZoneToDeviceMapping>
    {
        [JsonProperty("siteKey")]
        public string SiteCloudId { get; set; }
        [JsonProperty("deviceKey")]
        public string DeviceCloudId { get; set; }
        [JsonProperty("poleIndex")]
        public int PoleIndex { get; set; }
        [JsonProperty("zoneKey")]
        public string ZoneCloudId { get; set; }
        [JsonProperty("version")]
        public override string Version { get; set; }

        public override ApplicationTypes.ZoneToDeviceMapping ToAppType()
        {
            return new ApplicationTypes.ZoneToDeviceMapping
            {
                CloudId = Id,
                ZoneCloudId = ZoneCloudId,
                PoleIndex = PoleIndex,
                SiteCloudId = SiteCloudId,
                DeviceCloudId = DeviceCloudId,
                Version = Version.StringToTimeStamp()
            };
        }

        /// <summary>
        /// Labels itself ZoneDevice rather than the class name and omits Version.
        /// </summary>
        public override string ToString() =>
            $"[ZoneDevice: ZoneCloudId={ZoneCloudId}, SiteCloudId={SiteCloudId}, DeviceCloudId={DeviceCloudId}, PoleIndex={PoleIndex}, Id={Id}]";

        /// <summary>
        /// Unlike Group, Site and SiteAssignment, this hash includes Id. PoleIndex adds its own
        /// value, so with every string null and PoleIndex 0 the result is 31^6 = 887503681.
        /// PoleIndex 2 raises that by 2 × 31^2 = 1922.
        /// </summary>
        public override int GetHashCode()
        {
            const int key = 31;
            var hashCode = 1;
            hashCode = hashCode * key + (ZoneCloudId?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (SiteCloudId?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (DeviceCloudId?.GetHashCode() ?? 0);
            hashCode = hashCode * key + PoleIndex.GetHashCode();
            hashCode = hashCode * key + (Id?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (Version?.GetHashCode() ?? 0);
            return hashCode;
        }
    }
}
