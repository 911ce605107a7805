/*
 * Maps a device record received as JSON into the application's Device model. Most fields arrive as
 * strings: hex text is decoded into packet payload objects, embedded JSON text is deserialized
 * into lists, and the DeviceType number is split into capability and scan-response bit fields.
 * ToAppType does all conversion in one pass, leaving a payload null when its source string is
 * null, then fills in derived members on the built object. ToString and GetHashCode work on the
 * raw strings, not on decoded payloads.
 */
using System;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.Utils.Bits;
using System.Collections.Generic;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.EntityTypes
{
    public class Device : CloudEntityBase<ApplicationTypes.Device>
    {
        /// <summary>
        /// Wire names differ from the C# names in several places (siteKey, groupKey, errorFlags,
        /// macAddress), so JSON matching uses the attribute, not the property name.
        /// </summary>
        [JsonProperty("siteKey")]
        public string SiteCloudId { get; set; }

        [JsonProperty("groupKey")]
        public string GroupCloudId { get; set; }
        [JsonProperty("groupCoordinates")]
        public string GroupCoordinates { get; set; }
        [JsonProperty("deviceType")]
        public string DeviceType { get; set; }
        /// <summary>
        /// Hex text of a version payload; ToAppType decodes it and rebuilds it through GetValues
        /// and FromValues.
        /// </summary>
        [JsonProperty("firmware")]
        public string FirmwareVersionPayload { get; set; }

        [JsonProperty("firmwareProductNumber")]
        public string FirmwareProductNumber { get; set; }

        [JsonProperty("modelName")]
        public string ModelName { get; set; }

        [JsonProperty("networkAddress")]
        public string NetworkAddress { get; set; }

        /// <summary>
        /// Hex text decoded into a CapabilitiesPayload; only null is checked before decoding.
        /// </summary>
        [JsonProperty("capabilities")]
        public string Capabilities { get; set; }
        /// <summary>
        /// DefaultSettings, MasterSettings and their Legacy forms hold hex text decoded into
        /// SettingsPayload objects; each legacy one uses the same namespace as its current
        /// counterpart.
        /// </summary>
        [JsonProperty("defaultSettings")]
        public string DefaultSettings { get; set; }
        [JsonProperty("masterSettings")]
        public string MasterSettings { get; set; }
        /// <summary>
        /// GlobalSettings, AirLocalSettings and LegacyAirLocalSettings hold JSON array text, not
        /// hex, and are deserialized into WideBitmaskChannelPayload lists.
        /// </summary>
        [JsonProperty("globalSettings")]
        public string GlobalSettings { get; set; }
        [JsonProperty("airLocalSettings")]
        public string AirLocalSettings { get; set; }
        [JsonProperty("legacyDefaultSettings")]
        public string LegacyDefaultSettings { get; set; }
        [JsonProperty("legacyMasterSettings")]
        public string LegacyMasterSettings { get; set; }
        [JsonProperty("legacyAirLocalSettings")]
        public string LegacyAirLocalSettings { get; set; }

        [JsonProperty("isCommissioned")]
        public bool IsCommissioned { get; set; }

        [JsonProperty("rfChannel")]
        public int RFChannel { get; set; }

        [JsonProperty("macAddress")]
        public string MacId { get; set; }

        /// <summary>
        /// Stored as an int and cast directly to DeviceStatusFlags in ToAppType.
        /// </summary>
        [JsonProperty("errorFlags")]
        public int DeviceFlags { get; set; }

        [JsonProperty("triggerEffectSettings")]
        public string TriggerEffectSettings { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("assemblyNumber")]
        public string AssemblyNumber { get; set; }

        [JsonProperty("dateCode")]
        public string DateCode { get; set; }

        [JsonProperty("productionCode")]
        public string ProductionCode { get; set; }

        /// <summary>
        /// Text passed through BitHelper.StringToTimeStamp on conversion; it is also folded into
        /// GetHashCode.
        /// </summary>
        [JsonProperty("version")]
        public override string Version { get; set; }

        /// <summary>
        /// JSON array text deserialized into a PresetSceneToken list.
        /// </summary>
        [JsonProperty("presetSceneTokens")]
        public string PresetSceneTokens { get; set; }

        /// <summary>
        /// Uppercase wire names here, unlike the camelCase names of the other properties.
        /// </summary>
        [JsonProperty("PRODUCT_TYPE")]
        public int ProductType { get; set; }

        [JsonProperty("DETAILS")]
        public string Details { get; set; }

        /// <summary>
        /// Builds the application Device in one pass: each optional source is decoded only when
        /// non-null, otherwise the target member is null. Nothing here catches exceptions, so
        /// malformed hex or JSON propagates a decoding exception to the caller.
        /// </summary>
        public override ApplicationTypes.Device ToAppType()
        {
            var mSettings = MasterSettings == null
                ? null
                : new SettingsPayload(DataFieldNamespace.MasterSettings, BitHelper.HexToBytes(MasterSettings));

            var dSettings = DefaultSettings == null
                ? null
                : new SettingsPayload(DataFieldNamespace.DefaultSettings, BitHelper.HexToBytes(DefaultSettings));

            List<WideBitmaskChannelPayload> globalSettings = GlobalSettings == null
                ? null
                : (List<WideBitmaskChannelPayload>) JsonConvert.DeserializeObject(GlobalSettings,
                    typeof(List<WideBitmaskChannelPayload>));

            List<WideBitmaskChannelPayload> airLocalSettings = AirLocalSettings == null
                ? null
                : (List<WideBitmaskChannelPayload>) JsonConvert.DeserializeObject(AirLocalSettings,
                    typeof(List<WideBitmaskChannelPayload>));

            List<PresetSceneToken> presetSceneTokens = PresetSceneTokens == null
                ? null
                : (List<PresetSceneToken>) JsonConvert.DeserializeObject(PresetSceneTokens,
                    typeof(List<PresetSceneToken>));

            var lMSettings = LegacyMasterSettings == null
                ? null
                : new SettingsPayload(DataFieldNamespace.MasterSettings, BitHelper.HexToBytes(LegacyMasterSettings));

            var lDSettings = LegacyDefaultSettings == null
                ? null
                : new SettingsPayload(DataFieldNamespace.DefaultSettings,
                    BitHelper.HexToBytes(LegacyDefaultSettings));

            List<WideBitmaskChannelPayload> lAirLSettings = LegacyAirLocalSettings == null
                ? null
                : (List<WideBitmaskChannelPayload>) JsonConvert.DeserializeObject(LegacyAirLocalSettings,
                    typeof(List<WideBitmaskChannelPayload>));

            // Decoded only when ModelName is present.
            var mNameDatePayload =
                ModelName != null ? new ModelNameAndDateCodePayload(BitHelper.HexToBytes(ModelName)) : null;
            // The manufacturing block needs all three parts; if any of AssemblyNumber, DateCode or
            // ProductionCode is null the whole block is null.
            var mfgBlock = AssemblyNumber == null || DateCode == null || ProductionCode == null
                ? null
                : ManufacturingBlockPayload.FromValues(AssemblyNumber, DateCode, ProductionCode);

            var fNumber = FirmwareProductNumber == null
                ? null
                : DeviceFirmwareMetadata.FromBytes(BitHelper.HexToBytes(FirmwareProductNumber));

            // The version bytes are decoded, read back with GetValues(true), and re-encoded with
            // FromValues(..., false) to produce the payload stored on the device.
            var fVer = FirmwareVersionPayload == null
                ? null
                : VersionValuePayload.FromValues((new VersionValuePayload(BitHelper.HexToBytes(FirmwareVersionPayload))).GetValues(true), false);


            // If DeviceType is null or not a decimal integer, TryParse leaves pModel at 0, so both
            // capabilities and scan-response flags end up with no bits set.
            int.TryParse(DeviceType, out int pModel);
            // pModel packs two fields: the high 16 bits become Capabilities and the low 16 bits
            // become ScanResponseFlags. For DeviceType "196613" (0x30005), Capabilities is 3 and
            // the flags are 5. A null or empty NetworkAddress falls back to
            // NetworkAddress.Default.
            var device = new ApplicationTypes.Device
            {
                CloudId = Id,
                SiteCloudId = SiteCloudId,
                GroupCloudId = GroupCloudId,
                ProductType = ProductType,
                GroupCoordinates = GridCoordinates.FromString(GroupCoordinates),
                Capabilities = (RedboxDeviceCapabilities) (pModel >> 16),
                ScanResponseFlags = (RedboxDeviceFlags) (pModel & 0xFFFF),
                FirmwareVersionPayload = fVer,
                FirmwareProductNumber = fNumber,
                ModelNameAndDateCodePayload = mNameDatePayload,
                NetworkAddress = string.IsNullOrEmpty(NetworkAddress)
                    ? ZalviRen.nLight.Ids.NetworkAddress.Default
                    : new NetworkAddress(NetworkAddress),
                CapabilitiesPayload = Capabilities != null
                    ? new CapabilitiesPayload(BitHelper.HexToBytes(Capabilities))
                    : null,
                DefaultSettingsPayload = dSettings,
                MasterSettingsPayload = mSettings,
                GlobalSettings = globalSettings,
                AirLocalSettings = airLocalSettings,
                PresetSceneTokens = presetSceneTokens,
                LegacyDefaultSettingsPayload = lDSettings,
                LegacyMasterSettingsPayload = lMSettings,
                LegacyAirLocalSettings = lAirLSettings,
                IsCommissioned = IsCommissioned,
                ManufactureBlockPayload = mfgBlock,
                RFChannel = RFChannel,
                DeviceFlags = (DeviceStatusFlags) DeviceFlags,
                TriggerEffectSettings = TriggerEffectSettings,
                Label = Label,
                MacId = MacId,
                Version = BitHelper.StringToTimeStamp(Version),
                Details =Details
            };

            // The trigger-effect collection is created after the initializer so that
            // TriggerEffectCapacity is read from the populated device.
            if (device.TriggerEffectAssociationCollection == null)
            {
                device.TriggerEffectAssociationCollection = new TriggerEffectCollection(device.TriggerEffectCapacity);
            }

            // Derived from the LinePowered bit, which comes from the low 16 bits of DeviceType.
            device.IsLinePowered = device.ScanResponseFlags.HasFlag(RedboxDeviceFlags.LinePowered);
            return device;
        }

        /// <summary>
        /// Lists the raw string fields; Id, SiteCloudId, MacId, IsCommissioned,
        /// TriggerEffectSettings, GlobalSettings and Version are not included, and
        /// FirmwareVersionPayload and DeviceFlags appear under the labels FirmwareNumber and
        /// ErrorFlags.
        /// </summary>
        public override string ToString()
        {
            return "[Device: GroupKey=" + GroupCloudId + ", GroupCoordinates=" + GroupCoordinates + ", DeviceType=" + DeviceType + ", FirmwareNumber=" + FirmwareVersionPayload + ", " + "ModelName=" + ModelName + ", NetworkAddress=" + NetworkAddress + ", Capabilities=" + Capabilities + ", " + "DefaultSettings=" + DefaultSettings + ", MasterSettings=" + MasterSettings + ", AirLocalSettings=" + AirLocalSettings + ", " + "AssemblyNumber=" + AssemblyNumber + ", DateCode=" + DateCode + ", ProductionCode=" + ProductionCode + ", " + "RFChannel=" + RFChannel + ", ErrorFlags=" + DeviceFlags + ", Label=" + Label + ", FirmwareProductNumber=" + FirmwareProductNumber + ", " + "LegacyDefaultSettings=" + LegacyDefaultSettings + ", LegacyMasterSettings=" + LegacyMasterSettings + ", " + "LegacyAirLocalSettings=" + LegacyAirLocalSettings + ", PresetSceneTokens=" + PresetSceneTokens + ", ProductType=" + ProductType + ", " + "Details=" + Details + "]";
        }

        /// <summary>
        /// Accumulates field hashes with multiplier 31 starting from 1, null strings contributing
        /// 0; the first step gives 31 * 1 + the hash of SiteCloudId. Id, MacId, GlobalSettings,
        /// AirLocalSettings, LegacyAirLocalSettings and PresetSceneTokens are not part of the hash,
        /// and because each step multiplies the previous result, field order changes the value.
        /// </summary>
        public override int GetHashCode()
        {
            const int prime = 31;
            var result = 1;

            result = prime * result + (SiteCloudId?.GetHashCode() ?? 0);
            result = prime * result + (GroupCloudId?.GetHashCode() ?? 0);
            result = prime * result + (GroupCoordinates?.GetHashCode() ?? 0);
            result = prime * result + (DeviceType?.GetHashCode() ?? 0);
            result = prime * result + (FirmwareVersionPayload?.GetHashCode() ?? 0);
            result = prime * result + (ModelName?.GetHashCode() ?? 0);
            result = prime * result + (NetworkAddress?.GetHashCode() ?? 0);
            result = prime * result + (Capabilities?.GetHashCode() ?? 0);
            result = prime * result + (DefaultSettings?.GetHashCode() ?? 0);
            result = prime * result + (MasterSettings?.GetHashCode() ?? 0);
            result = prime * result + (AssemblyNumber?.GetHashCode() ?? 0);
            result = prime * result + (DateCode?.GetHashCode() ?? 0);
            result = prime * result + (ProductionCode?.GetHashCode() ?? 0);
            result = prime * result + IsCommissioned.GetHashCode();
            result = prime * result + RFChannel.GetHashCode();
            result = prime * result + DeviceFlags.GetHashCode();
            result = prime * result + (TriggerEffectSettings?.GetHashCode() ?? 0);
            result = prime * result + (Label?.GetHashCode() ?? 0);
            result = prime * result + (FirmwareProductNumber?.GetHashCode() ?? 0);
            result = prime * result + (LegacyDefaultSettings?.GetHashCode() ?? 0);
            result = prime * result + (LegacyMasterSettings?.GetHashCode() ?? 0);
            result = prime * result + (Version?.GetHashCode() ?? 0);
            result = prime * result + ProductType.GetHashCode();
            result = prime * result + (Details?.GetHashCode() ?? 0);


            return result;
        }

    }
}
