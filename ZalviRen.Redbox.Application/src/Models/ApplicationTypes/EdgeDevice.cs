/*
 * Wraps an edge device's network, firmware, manufacturing and capability payloads and flattens
 * them into the stored entity type. Firmware strings come from the dongle version payload.
 * Revision checks which version keys are present, and AppFirmware and BleFirmware then pick the
 * key set for that revision. All of these go through one parse helper that substitutes a
 * placeholder when a value is absent. ToEntityType turns each payload into its string form and
 * leaves null where a payload is missing.
 */
using System;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public class EdgeDevice : ApplicationTypeBase<EntityTypes.EdgeDevice>
    {
        private static readonly ILog Log = LogProvider.For<EdgeDevice>();
        public const int MaxEdgeDeviceLabelLength = 20;

        public string SiteCloudId { get; set; }
        public override long Version { get; set; }
        public int RfChannel { get; set; }
        public NetworkAddress NetworkAddress { get; set; }
        public VersionValuePayload DongleFirmwareNumber { get; set; }
        public ManufacturingBlockPayload ManufactureBlockPayload { get; set; }
        public CapabilitiesPayload CapabilitiesPayload { get; set; }
        public string Label { get; set; }

        /// <summary>
        /// Both probes run on every read. The revision-2 key wins when both are present, and 0
        /// means neither key yielded a non-empty value.
        /// </summary>
        public int Revision
        {
            get
            {
                bool hasAppFirmwareVersion = TryParseFirmwareVersionPayload(VersionType.AppFirmware, out _);
                bool hasAppFirmwareVersionRev3 = TryParseFirmwareVersionPayload(VersionType.AppFirmwareRev3, out _);

                if (hasAppFirmwareVersion) return 2;
                if (hasAppFirmwareVersionRev3) return 3;

                return 0;
            }
        }

        public string AppFirmware
        {
            get
            {
                // Any revision other than 2, including 0, reads the Rev3 key. When nothing is
                // found the warning is logged and the returned string is the placeholder, never
                // null.
                VersionType versionType = Revision == 2 ? VersionType.AppFirmware : VersionType.AppFirmwareRev3;

                if (!TryParseFirmwareVersionPayload(versionType, out string version))
                {
                    Log.Warn($"Edge device {NetworkAddress} is missing {versionType}: {DongleFirmwareNumber}");
                }

                return version;
            }
        }

        public string BleFirmware
        {
            get
            {
                VersionType versionType = Revision == 2 ? VersionType.BleStackFirmware : VersionType.BleStackFirmwareRev3;

                if (!TryParseFirmwareVersionPayload(versionType, out string version))
                {
                    Log.Warn($"Edge device {NetworkAddress} is missing {versionType}: {DongleFirmwareNumber}");
                }

                return version;
            }
        }

        /// <summary>
        /// Returns true only for a non-empty value. A null payload, an ArgumentException (logged,
        /// not rethrown) or an empty string all return false and set version to 0.0.0.0.
        /// </summary>
        private bool TryParseFirmwareVersionPayload(VersionType versionType, out string version)
        {
            version = null;

            try
            {
                version = DongleFirmwareNumber?.GetValue(versionType);
            }
            catch (ArgumentException e)
            {
                Log.Error($"Edge device ({NetworkAddress}): {e.Message}");
            }

            bool valueFound = !string.IsNullOrEmpty(version);

            if (!valueFound)
                version = "0.0.0.0";

            return valueFound;
        }

        public bool SupportsNLaRepeater
        {
            get
            {
                // A device with no capabilities payload reports no repeater support instead of
                // throwing.
                if (CapabilitiesPayload == null) return false;

                return CapabilitiesPayload.GetValues(true).Exists(v => v.Type == CapabilityType.nLaRepeating);
            }
        }

        /// <summary>
        /// Version is a long timestamp written as text through BitHelper, and the entity Id comes
        /// from CloudId.
        /// </summary>
        public override EntityTypes.EdgeDevice ToEntityType()
        {
            return new EntityTypes.EdgeDevice
            {
                Id = CloudId,
                SiteCloudId = SiteCloudId,
                RfChannel = RfChannel,
                NetworkAddress = NetworkAddress?.ToString(),
                DongleFirmwareNumber = DongleFirmwareNumber?.ToString(),
                Label = Label,
                AssemblyNumber = ManufactureBlockPayload?.GetAssemblyNumberString(),
                DateCode = ManufactureBlockPayload?.GetDateCodeString(),
                ProductionCode = ManufactureBlockPayload?.GetProductionCodeString(),
                Capabilities = CapabilitiesPayload?.ToString(),
                Version = BitHelper.TimestampToString(Version),
            };
        }
    }
}
