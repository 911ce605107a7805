/*
 * Holds a lighting group as it comes from cloud JSON and turns it into the application Group. Raw
 * strings and integers become the device-network types: group ID, network addresses, firmware
 * version payload, table timestamp and flag enum. Optional string fields stay null on the
 * application side when absent. Integers, booleans and dates keep whatever default they get when
 * the JSON omits them. ToString and GetHashCode work on the raw cloud fields, not on the converted
 * values.
 */
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.Bits;
using Newtonsoft.Json;
using System;

namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
    public class Group : CloudEntityBase<ApplicationTypes.Group>
    {
        [JsonProperty("groupId")]
        public string GroupId { get; set; }
        [JsonProperty("label")]
        public string Label { get; set; }
        [JsonProperty("crc")]
        public string GroupTableCrc { get; set; }
        /// <summary>
        /// Raw integer form of the last group-table write; ToAppType wraps it in a
        /// GroupTableTimestamp.
        /// </summary>
        [JsonProperty("lastTableWrite")]
        public int LastTableWrite { get; set; }
        [JsonProperty("siteKey")]
        public string SiteCloudId { get; set; }
        [JsonProperty("coordinatorAlias")]
        public string CoordinatorAlias { get; set; }
        [JsonProperty("coordinatorId")]
        public string CoordinatorId { get; set; }
        [JsonProperty("isStable")]
        public bool IsStable { get; set; }
        [JsonProperty("rfChannel")]
        public int RfChannel { get; set; }
        [JsonProperty("lastFirmwareCloneDevice")]
        public string LastFirmwareCloneDevice { get; set; }
        [JsonProperty("lastFirmwareCloneImageVersion")]
        public string LastFirmwareCloneImageVersion { get; set; }
        /// <summary>
        /// Kept as a plain int and cast to GroupFlags on conversion, so bits the enum does not name
        /// pass through unchanged.
        /// </summary>
        [JsonProperty("flags")]
        public int Flags { get; set; }
        [JsonProperty("edgeDeviceKey")]
        public string EdgeDeviceKey { get; set; }
        [JsonProperty("version")]
        public override string Version { get; set; }
        [JsonProperty("lastUpdate")]
        public DateTime LastUpdate { get; set; }
        [JsonProperty("creationDate")]
        public DateTime CreationDate { get; set; }
        [JsonProperty("PRODUCT_TYPE")]
        public int ProductType { get; set; }
        [JsonProperty("DETAILS")]
        public string Details { get; set; }
        public override ApplicationTypes.Group ToAppType()
        {
            // Built unconditionally, so a missing lastTableWrite (read as 0) still yields a
            // GroupTableTimestamp rather than null.
            var groupTableTimestamp = new GroupTableTimestamp(LastTableWrite);
            // GroupId, CoordinatorAlias and LastFirmwareCloneDevice become null when their string
            // is null. The firmware image version is decoded from hex to bytes before being
            // wrapped in a VersionValuePayload. EdgeDeviceKey also turns empty or whitespace-only
            // text into null, so the application side never sees a blank key. Label is carried
            // over as Name.
            return new ApplicationTypes.Group
            {
                CloudId = Id,
                GroupId = GroupId != null ? new GroupId(GroupId) : null,
                Name = Label,
                LastTableWrite = groupTableTimestamp,
                SiteCloudId = SiteCloudId,
                RfChannel = RfChannel,
                IsStable = IsStable,
                CoordinatorAlias = CoordinatorAlias != null ? new NetworkAddress(CoordinatorAlias) : null,
                CoordinatorId = CoordinatorId,
                LastFirmwareCloneDevice = LastFirmwareCloneDevice != null ? new NetworkAddress(LastFirmwareCloneDevice) : null,
                LastFirmwareCloneImageVersion = LastFirmwareCloneImageVersion != null ? new VersionValuePayload(LastFirmwareCloneImageVersion.HexToBytes()) : null,
                Flags = (GroupFlags)Flags,
                EdgeDeviceKey = string.IsNullOrWhiteSpace(EdgeDeviceKey) ? null : EdgeDeviceKey,
                GroupTableCrc = GroupTableCrc,
                Version = Version.StringToTimeStamp(),
                LastUpdate = LastUpdate,
                CreationDate = CreationDate,
                ProductType = ProductType,
                Details = Details
            };
        }

        public override string ToString()
        {
            // Prints the raw cloud values, so Flags appears as a number and addresses as their
            // unparsed text; Version and Id are not included.
            return $"[Group: GroupId={GroupId}, SiteId={SiteCloudId}, Label={Label}, IsStable={IsStable}, CoordinatorAlias={CoordinatorAlias}, CoordinatorId={CoordinatorId}, " +
                   $"RfChannel={RfChannel}, GroupTableCrc={GroupTableCrc}, LastTableWrite={LastTableWrite}, LastFirmwareCloneDevice={LastFirmwareCloneDevice}, " +
                   $"LastFirmwareCloneImageVersion={LastFirmwareCloneImageVersion}, Flags={Flags}, EdgeDeviceKey={EdgeDeviceKey}, LastUpdate={LastUpdate}, CreationDate = {CreationDate}, " +
                   $"ProductType={ProductType}, Details={Details}]";
        }

        /// <summary>
        /// Combines all eighteen mapped fields except Id with the multiplier 31, counting 0 for
        /// null strings. Because each step multiplies the running value, reordering these lines
        /// changes the results.
        /// </summary>
        public override int GetHashCode()
        {
            const int key = 31;
            var hashCode = 1;
            hashCode = hashCode * key + (GroupId?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (Label?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (GroupTableCrc?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (SiteCloudId?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (CoordinatorAlias?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (CoordinatorId?.GetHashCode() ?? 0);
            // From here value-type fields join in and are never skipped; an int hashes to its own
            // value, so RfChannel 11 adds 11 after the multiply.
            hashCode = hashCode * key + IsStable.GetHashCode();
            hashCode = hashCode * key + RfChannel.GetHashCode();
            hashCode = hashCode * key + LastTableWrite.GetHashCode();
            hashCode = hashCode * key + (LastFirmwareCloneDevice?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (LastFirmwareCloneImageVersion?.GetHashCode() ?? 0);
            hashCode = hashCode * key + Flags.GetHashCode();
            hashCode = hashCode * key + (EdgeDeviceKey?.GetHashCode() ?? 0);
            hashCode = hashCode * key + (Version?.GetHashCode() ?? 0);
            hashCode = hashCode * key + LastUpdate.GetHashCode();
            hashCode = hashCode * key + CreationDate.GetHashCode();
            hashCode = hashCode * key + ProductType.GetHashCode();
            hashCode = hashCode * key + (Details?.GetHashCode() ?? 0);
            return hashCode;
        }
    }
}
