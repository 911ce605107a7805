/*
 * Maps an edge device record received as JSON into the application's EdgeDevice model. ToAppType
 * decodes the hex-encoded dongle firmware and capabilities, builds the manufacturing block from
 * its three parts, and converts Version to a timestamp. A firmware string that fails decoding with
 * an index error is logged and tolerated, leaving that member null.
 */
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Logging;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
    public class EdgeDevice : CloudEntityBase <ApplicationTypes.EdgeDevice>
    {
        [JsonProperty("siteKey")]
        public string SiteCloudId { get; set; }

        [JsonProperty("rfChannel")]
        public int RfChannel { get; set; }

        [JsonProperty("networkAddress")]
        public string NetworkAddress { get; set; }

        /// <summary>
        /// Hex text of the dongle firmware version, decoded into a VersionValuePayload.
        /// </summary>
        [JsonProperty("dongleFirmware")]
        public string DongleFirmwareNumber { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("assemblyNumber")]
        public string AssemblyNumber { get; set; }

        [JsonProperty("dateCode")]
        public string DateCode { get; set; }

        [JsonProperty("productionCode")]
        public string ProductionCode { get; set; }

        [JsonProperty("capabilities")]
        public string Capabilities { get; set; }

        [JsonProperty("version")]
        public override string Version { get; set; }

        /// <summary>
        /// NetworkAddress is passed straight to the constructor with no Default fallback, and
        /// Capabilities is skipped when null or empty rather than only when null.
        /// </summary>
        public override ApplicationTypes.EdgeDevice ToAppType()
        {
            // Null if any of the three manufacturing parts is missing.
            var mfgBlock = AssemblyNumber == null || DateCode == null || ProductionCode == null
                ? null
                : ManufacturingBlockPayload.FromValues(AssemblyNumber, DateCode, ProductionCode);

            VersionValuePayload dongleFirmwareVersion = null;
            // Only an IndexOutOfRangeException from decoding is caught; it is logged with the
            // record Id, the firmware stays null, and conversion continues. Other exceptions
            // propagate.
            try
            {
                dongleFirmwareVersion = DongleFirmwareNumber == null
                    ? null
                    : new VersionValuePayload(BitHelper.HexToBytes(DongleFirmwareNumber));
            }
            catch (System.IndexOutOfRangeException)
            {
                Log.Error("Bad edge device firmware number for " + Id);
            }

            return new ApplicationTypes.EdgeDevice
            {
                CloudId = Id,
                SiteCloudId = SiteCloudId,
                RfChannel = RfChannel,
                NetworkAddress = new NetworkAddress(NetworkAddress),
                DongleFirmwareNumber = dongleFirmwareVersion,
                Label = Label,
                ManufactureBlockPayload = mfgBlock,
                CapabilitiesPayload = string.IsNullOrEmpty(Capabilities)
                    ? null
                    : new CapabilitiesPayload(BitHelper.HexToBytes(Capabilities)),
                Version = BitHelper.StringToTimeStamp(Version)
            };
        }

        /// <summary>
        /// Shows only channel, network address, firmware text and label.
        /// </summary>
        public override string ToString()
        {
            return $"[EdgeDevice: RFChannel={this.RfChannel}, " + $"NetworkAddress={this.NetworkAddress}, DongleFirmwareNumber={this.DongleFirmwareNumber}, " + $"Label={this.Label}]";
        }

        /// <summary>
        /// Same 31-multiplier scheme as Device; Id and Capabilities are left out of the hash.
        /// </summary>
        public override int GetHashCode()
        {
            const int prime = 31;
            var result = 1;

            result = prime * result + (SiteCloudId?.GetHashCode() ?? 0);
            result = prime * result + RfChannel.GetHashCode();
            result = prime * result + (NetworkAddress?.GetHashCode() ?? 0);
            result = prime * result + (DongleFirmwareNumber?.GetHashCode() ?? 0);
            result = prime * result + (Label?.GetHashCode() ?? 0);
            result = prime * result + (AssemblyNumber?.GetHashCode() ?? 0);
            result = prime * result + (DateCode?.GetHashCode() ?? 0);
            result = prime * result + (ProductionCode?.GetHashCode() ?? 0);
            result = prime * result + (Version?.GetHashCode() ?? 0);

            return result;
        }

        /// <summary>
        /// Shared logger used by ToAppType to report undecodable firmware.
        /// </summary>
        private static readonly ILog Log = LogProvider.For<EdgeDevice>();
    }
}
