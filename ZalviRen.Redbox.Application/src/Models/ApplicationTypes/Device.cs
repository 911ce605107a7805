/*
 * Wraps one lighting-network device for the application layer. It holds the device's raw payloads:
 * capabilities, several settings payloads, firmware versions, manufacturing and model data, and a
 * trigger-effect table. Readable facts are derived from these payloads on demand. Most feature
 * checks go through HasCapability, which builds a capability list from CapabilitiesPayload and
 * DefaultSettingsPayload and caches it until either payload is replaced. Trigger-effect data is
 * kept as both a hex string and a collection, and each setter rewrites the other form. Legacy
 * settings can be backed up, restored or cleared as a set, GetMetaDataCrc summarizes the
 * configuration, and ToEntityType flattens everything into strings for storage.
 */
using ZalviRen.nLight.Devices;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Utils.Bits;
using static ZalviRen.nLight.VlcId;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ZalviRen.BluetoothLE.Zone.Comm;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public class Device : ApplicationTypeBase<EntityTypes.Device>, IProductType
    {
        /// <summary>
        /// Hex form of the trigger-effect table. It is rewritten whenever
        /// TriggerEffectAssociationCollection is set, so it holds the re-serialized table rather
        /// than the exact text last assigned.
        /// </summary>
        private string _triggerEffectSettings;

        /// <summary>
        /// Cached result of CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload), filled by
        /// HasCapability. It is reset to null by the setters of both source payloads, so it never
        /// outlives the data it was derived from.
        /// </summary>
        private List<CapabilityValue> _capabilities;

        private CapabilitiesPayload _capabilitiesPayload;

        private SettingsPayload _defaultSettingsPayload;

        private TriggerEffectCollection _triggerEffectAssociationCollection;

        #region Constructor

        public Device() { }

        /// <summary>
        /// Control layouts this application understands, keyed by layout number. Compatibility
        /// checks and the switch button helpers look up ControlLayout here.
        /// </summary>
        private static readonly Dictionary<int, ControlLayoutDetail> ClairitySupportedControlLayout = ControlLayoutDetail.Details;

        /// <summary>
        /// Highest trigger and effect versions accepted. A device reporting a higher version is
        /// treated as unsupported by AreVersionsUnsupported.
        /// </summary>
        private static readonly byte ClairitySupportedTriggersVersion = 1;
        private static readonly byte ClairitySupportedEffectsVersion = 3;

        private static readonly ILog Log = LogProvider.For<ZalviRen.Redbox.Application.Models.ApplicationTypes.Device>();

        #endregion Constructor

        #region Properties

        public virtual string SiteCloudId { get; set; }

        public virtual string GroupCloudId { get; set; }

        private string _modelName = string.Empty;

        /// <summary>
        /// Create a timestamp to store as a Version since metadata uses 4 bytes rather than using a DateTime
        /// </summary>
        public override long Version { get; set; }

        public virtual byte[] DeviceCrc
        {
            get => GetMetaDataCrc();
        }

        public virtual GridCoordinates GroupCoordinates { get; set; }

        public virtual RedboxDeviceCapabilities Capabilities { get; set; }

        public virtual RedboxDeviceFlags ScanResponseFlags { get; set; }

        public virtual int ProductType { get; set; }
        /// <summary>
        /// A product type of 0 marks the devices whose capability and version checks are logged and
        /// enforced. Product type 2 takes separate firmware paths in AppFirmware, BleFirmware and
        /// ExtFirmware.
        /// </summary>
        public bool IsNLaDevice => this.ProductType == 0;

        public string Details { get; set; }

        public virtual bool IsGroupMaster
        {
            get => ScanResponseFlags.HasFlag(RedboxDeviceFlags.GroupMasterDevice);
            set
            {
                // Sets or clears a single bit in ScanResponseFlags while leaving the other flags
                // as they were.
                ScanResponseFlags = value
                    ? ScanResponseFlags |= RedboxDeviceFlags.GroupMasterDevice
                    : ScanResponseFlags &= ~RedboxDeviceFlags.GroupMasterDevice;
            }
        }

        public virtual bool IsLinePowered
        {
            get => ScanResponseFlags.HasFlag(RedboxDeviceFlags.DeviceLinePowered);
            set
            {
                ScanResponseFlags = value
                    ? ScanResponseFlags |= RedboxDeviceFlags.DeviceLinePowered
                    : ScanResponseFlags &= ~RedboxDeviceFlags.DeviceLinePowered;
            }
        }

        /// <summary>
        /// Read from meta the first time, that data can't possibly change during the lifetime of this object
        /// </summary>
        public virtual string ModelName
        {
            get
            {
                // An empty backing value triggers a read from ModelNameAndDateCodePayload. If that
                // read also returns empty, the payload is read again on every access. Assigning an
                // empty string through the setter forces the same re-read.
                if (_modelName == string.Empty) _modelName = ModelNameAndDateCodePayload.GetModelName();
                return RemoveUnprintableCharacters(_modelName);
            }
            set { _modelName = value; }
        }

        private string RemoveUnprintableCharacters(string fullString)
        {
            // Keeps only printable ASCII, characters 0x20 through 0x7E. For example, "rES7"
            // followed by two NUL padding bytes becomes "rES7".
            return Regex.Replace(fullString, @"[^\x20-\x7e]", string.Empty);
        }

        public virtual string MacId { get; set; }

        public virtual int VlcIndex
        {
            get
            {
                // Only a MacId of exactly four hex characters, which is two bytes, yields an
                // index. Any other MacId returns 0, and 0 means no index.
                if (string.IsNullOrWhiteSpace(MacId) || MacId.Length != 4 || !BitHelper.IsHex(MacId))
                {
                    return 0;
                }

                byte[] macIdBytes = BitHelper.HexToBytes(MacId);
                // The remainder is shifted up by one, so a valid result runs from 1 to
                // Codebook.Length and never collides with the 0 used for an invalid MacId. With a
                // converted value of 10 and an 8-entry codebook, the index is 10 % 8 + 1 = 3.
                int vlcIndex = (int)BitHelper.BytesToUInt32(macIdBytes) % Codebook.Length;
                vlcIndex += 1;
                return vlcIndex;
            }
        }

        public virtual string VlcPrimaryId
        {
            get
            {
                // A nonzero VlcIndex guarantees that MacId has four characters, so the
                // Substring(2) below cannot go out of range.
                if (!SupportsIps || VlcIndex == 0 || ManufactureBlockPayload == null) return null;

                string dateCode = ManufactureBlockPayload.GetDateCodeString();
                if (string.IsNullOrWhiteSpace(dateCode) || dateCode.Length != 10) return null;

                //YYWWID is the output.  The date code is(YYWWIDIDID), mac id (MMMM). skip MM and take the last two from the Mac ID  
                return dateCode.Substring(6) + MacId.Substring(2);
            }
        }
        public virtual string Name
        {
            get
            {
                // Builds "model : mac". For example, model "rPod" and MacId "1A2B" give "rPod :
                // 1A2B". A missing MacId leaves just the model, and a missing model on older API
                // versions falls back to a fixed switch or sensor name.
                List<string> nameComponents = new List<string>();
                if (!string.IsNullOrWhiteSpace(ModelName))
                {
                    nameComponents.Add(ModelName);
                }
                else if (this.nLaApiVersion < AirApiVersion.V2)
                {
                    nameComponents.Add(IsSwitch ? "rPod" : "rES7");
                }

                if (!string.IsNullOrWhiteSpace(MacId))
                {
                    nameComponents.Add(MacId);
                }

                return string.Join(" : ", nameComponents);
            }
        }

        public virtual NetworkAddress NetworkAddress { get; set; }

        public virtual bool IsCommissioned { get; set; }

        public virtual bool IsNewer { get; set; }

        public virtual int RFChannel { get; set; }

        public virtual DeviceStatusFlags DeviceFlags { get; set; }

        public virtual bool IsNetworked
        {
            get => DeviceFlags.HasFlag(DeviceStatusFlags.IsNetworked);
            set
            {
                if (value)
                    SetFlag(DeviceStatusFlags.IsNetworked);
                else
                    UnsetFlag(DeviceStatusFlags.IsNetworked);
            }
        }

        public virtual bool IsExternalSensorOnline
        {
            get => DeviceFlags.HasFlag(DeviceStatusFlags.IsExternalSensorOnline);
            set
            {
                if (value)
                    SetFlag(DeviceStatusFlags.IsExternalSensorOnline);
                else
                    UnsetFlag(DeviceStatusFlags.IsExternalSensorOnline);
            }
        }

        public virtual string TriggerEffectSettings
        {
            get => _triggerEffectSettings;
            set
            {
                // Null is stored as empty, so the getter never returns null.
                _triggerEffectSettings = value ?? string.Empty;

                TriggerEffectTable triggerEffectTable = new TriggerEffectTable(BitHelper.HexToBytes(_triggerEffectSettings));

                // Capabilities and default settings must already be loaded before this setter
                // runs. Otherwise the capacity is 0, the collection is not rebuilt, and only the
                // raw string is kept. A capacity capability of 4 gives 4 * 32 = 128 entries read
                // from the table.
                int capacity = MultipliedTriggerEffectCapacity;
                if (capacity > 0)
                {
                    // Assigning through the property regenerates _triggerEffectSettings from the
                    // parsed table, so both forms end up consistent.
                    TriggerEffectAssociationCollection = triggerEffectTable.GetValues(capacity);
                }
                else
                {
                    if (!IsSwitch && this.IsNLaDevice)
                    {
                        LogExtensions.Info(Log, $"A device has 0 trigger effect capacity: {((object)NetworkAddress)}");
                    }
                }
            }
        }


        public virtual string Label { get; set; }

        public virtual CapabilitiesPayload CapabilitiesPayload
        {
            get => _capabilitiesPayload;
            set
            {
                // Replacing the capabilities clears the capability cache, so the next
                // HasCapability call re-derives it. The same happens when DefaultSettingsPayload
                // is replaced.
                _capabilities = null;
                _capabilitiesPayload = value;
            }
        }

        public virtual SettingsPayload ActiveSettingsPayload { get; set; }


        /// <summary>
        /// The nLight settings
        /// </summary>
        public virtual SettingsPayload DefaultSettingsPayload
        {
            get => _defaultSettingsPayload;
            set
            {
                _capabilities = null;
                _defaultSettingsPayload = value;
            }
        }

        public virtual SettingsPayload LegacyDefaultSettingsPayload { get; set; }

        /// <summary>
        /// The redbox settings
        /// </summary>
        public virtual SettingsPayload MasterSettingsPayload { get; set; }

        /// <summary>
        /// The redbox settings
        /// </summary>
        public virtual SettingsPayload LegacyMasterSettingsPayload { get; set; }

        public virtual List<WideBitmaskChannelPayload> GlobalSettings { get; set; } = new List<WideBitmaskChannelPayload>();

        public virtual List<WideBitmaskChannelPayload> AirLocalSettings { get; set; } = new List<WideBitmaskChannelPayload>();

        public virtual List<WideBitmaskChannelPayload> LegacyAirLocalSettings { get; set; } = new List<WideBitmaskChannelPayload>();

        public virtual List<PresetSceneToken> PresetSceneTokens { get; set; } = new List<PresetSceneToken>();

        public virtual VersionValuePayload FirmwareVersionPayload { get; set; }

        public virtual DeviceFirmwareMetadata FirmwareProductNumber { get; set; }

        public virtual int Revision
        {
            get
            {
                // Both version types are probed even when the first one succeeds. The result is 2
                // if the original app version entry exists, otherwise 3 if the v3 entry exists,
                // otherwise 0.
                bool gotAppVersion = TryParseFirmwareVersionPayload(VersionType.FirmwareAppVersion, out _);
                bool gotAppVersionV3 = TryParseFirmwareVersionPayload(VersionType.FirmwareAppVersion_v3, out _);

                if (gotAppVersion) return 2;
                return gotAppVersionV3 ? 3 : 0;
            }
        }

        public virtual string AppFirmware
        {
            get
            {
                var version = String.Empty;
                // Product type 2 takes its version from the JSON Details text rather than
                // FirmwareVersionPayload. For example, {"rawFirmwareMajor":1,"rawFirmwareMinor":4}
                // yields "1.4". If either key is missing the result stays empty, and a parse or
                // cast failure is logged and also leaves it empty.
                if (ProductType == 2)
                {
                    if (!String.IsNullOrWhiteSpace(Details))
                    {
                        try
                        {
                            var parsedDetails = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(Details);
                            if (parsedDetails.ContainsKey("rawFirmwareMajor") && parsedDetails.ContainsKey("rawFirmwareMinor"))
                            {
                                version = String.Format("{0}.{1}", (int)parsedDetails["rawFirmwareMajor"], (int)parsedDetails["rawFirmwareMinor"]);
                            }
                        }
                        catch (Exception)
                        {
                            LogExtensions.Warn(Log, $"Device {NetworkAddress} has corrupted Details: no valid major/minor");
                        }
                    }
                }
                else
                {
                    VersionType versionType = Revision == 2
                        ? VersionType.FirmwareAppVersion
                        : VersionType.FirmwareAppVersion_v3;
                    if (!TryParseFirmwareVersionPayload(versionType, out version))
                    {
                        LogExtensions.Warn(Log, $"Device {NetworkAddress} is missing {versionType}: {FirmwareVersionPayload}");
                    }
                }

                return version;
            }
        }
        public virtual string BleFirmware
        {
            get
            {
                if (ProductType == 2)
                {
                    return string.Empty;
                }
                VersionType versionType = Revision == 2
                    ? VersionType.FirmwareBleVersion
                    : VersionType.FirmwareBleVersion_v3;

                if (!TryParseFirmwareVersionPayload(versionType, out string version))
                {
                    LogExtensions.Warn(Log, $"Device {NetworkAddress} is missing {versionType}: {FirmwareVersionPayload}");
                }

                return version;
            }
        }

        public virtual string ExtFirmware
        {
            get
            {
                if (ProductType == 2)
                {
                    return string.Empty;
                }
                bool hasStm32Version = TryParseFirmwareVersionPayload(VersionType.FirmwareSTM32L07Version, out string version);
                bool hasMaxzonMVersion = TryParseFirmwareVersionPayload(VersionType.FirmwareMaxzonM5Version,
                        out string maxzonMVersion);
                if (hasStm32Version)
                    return version;
                return hasMaxzonMVersion
                    ? maxzonMVersion
                    : string.Empty;
            }
        }

        private bool TryParseFirmwareVersionPayload(VersionType versionType, out string version)
        {
            version = null;
            try
            {
                version = FirmwareVersionPayload?.GetValue(versionType);
            }
            catch (ArgumentException e)
            {
                LogExtensions.Error(Log, $"Device ({NetworkAddress}): {e.Message}");
            }

            bool isValueAvailable = !String.IsNullOrEmpty(version);
            if (!isValueAvailable)
            {
                version = "0.0.0.0";
            }

            return isValueAvailable;
        }

        public virtual string FirmwareNumber
        {
            get
            {
                // Devices on API version V1 or lower get a fixed number chosen by IsSwitch. Newer
                // devices use the lowercase branch of the app code number, or null when
                // FirmwareProductNumber is unset.
                if (this.nLaApiVersion <= AirApiVersion.V1)
                {
                    return IsSwitch ? "a0010002" : "a0014001";
                }
                return FirmwareProductNumber?.AppCodeNumber.Branch.ToString().ToLower();
            }
        }

        public virtual ManufacturingBlockPayload ManufactureBlockPayload { get; set; }

        public virtual ModelNameAndDateCodePayload ModelNameAndDateCodePayload { get; set; }

        public virtual List<SettingValue> AllSettingValues
        {
            get
            {
                // Collects values in a fixed order: default settings, then master settings, then
                // each AIR local chunk. DefaultSettingsPayload and MasterSettingsPayload are used
                // without null checks, so both must be set before this property or the Supports*
                // properties are read.
                List<SettingValue> all = new List<SettingValue>();

                all.AddRange(DefaultSettingsPayload.GetValues());
                all.AddRange(MasterSettingsPayload.GetValues());

                if (AirLocalSettings != null)
                {
                    foreach (var setting in AirLocalSettings)
                    {
                        all.AddRange(setting.GetValues());
                    }
                }
                return all;
            }
        }

        public virtual void BackupLegacySettings()
        {
            // Only devices on API version V1 or lower have their current settings copied to the
            // legacy properties.
            if (this.nLaApiVersion > AirApiVersion.V1) return;

            this.LegacyDefaultSettingsPayload = this.DefaultSettingsPayload;
            this.LegacyMasterSettingsPayload = this.MasterSettingsPayload;
            // The AIR local settings are saved as the legacy AIR local settings.
            this.LegacyAirLocalSettings = this.AirLocalSettings;
        }

        /// <summary>
        /// A default payload alone is enough to count as legacy settings. The master payload must
        /// also be non-empty, and the AIR local list must have at least one chunk.
        /// </summary>
        public virtual bool HasLegacySettings =>
            (LegacyDefaultSettingsPayload != null) ||
            (LegacyMasterSettingsPayload != null && LegacyMasterSettingsPayload.Length > 0) ||
            (LegacyAirLocalSettings != null && LegacyAirLocalSettings.Count > 0);

        public virtual void ReplaceSettingsWithLegacy()
        {
            // DefaultSettingsPayload is replaced through its setter, which clears the capability
            // cache. If the legacy default was null, later capability checks return false.
            this.DefaultSettingsPayload = this.LegacyDefaultSettingsPayload;
            this.MasterSettingsPayload = this.LegacyMasterSettingsPayload;
            this.AirLocalSettings = this.LegacyAirLocalSettings;
        }

        public virtual void ClearLegacySettings()
        {
            this.LegacyDefaultSettingsPayload = null;
            this.LegacyMasterSettingsPayload = null;
            this.LegacyAirLocalSettings = null;
        }

        public virtual int TriggerEffectCapacity
        {
            get
            {
                // Unlike HasCapability, this property and the layout and version properties below
                // call GetOrInferValues on every read instead of using the cache. Each one returns
                // 0 when the payloads or the capability are absent.
                if (CapabilitiesPayload == null || DefaultSettingsPayload == null)
                {
                    if (IsNLaDevice)
                    {
                        LogExtensions.Info(Log, $"Could not check trigger effect association capacity for device: {NetworkAddress}");
                    }
                    return 0;
                }
                CapabilityValue capability = CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload).Find(v => v.Type == CapabilityType.TriggerEffectAssociationCapacity);
                if (capability == null) return 0;
                return capability.GetValueInt32();
            }
        }

        /// <summary>
        /// Capacity capability scaled by 32. A capability of 2 gives 64 entries.
        /// </summary>
        public virtual int MultipliedTriggerEffectCapacity => TriggerEffectCapacity * 32;

        public virtual TriggerEffectCollection TriggerEffectAssociationCollection
        {
            get => _triggerEffectAssociationCollection;
            set
            {
                _triggerEffectAssociationCollection = value;

                TriggerEffectTable table = TriggerEffectTable.FromValues(value);
                _triggerEffectSettings = table.ToString();
            }
        }

        public virtual byte ControlLayout
        {
            get
            {
                if (CapabilitiesPayload == null || DefaultSettingsPayload == null)
                {
                    if (IsNLaDevice)
                    {
                        LogExtensions.Info(Log, $"Could not check control layout capacity for device: {NetworkAddress}");
                    }
                    return 0;
                }
                CapabilityValue capability = CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload).Find(v => v.Type == CapabilityType.ControlLayout);
                if (capability == null) return 0;
                return (byte)capability.GetValueInt32();
            }
        }

        public virtual byte SupportedTriggersVersion
        {
            get
            {
                if (CapabilitiesPayload == null || DefaultSettingsPayload == null)
                {
                    if (IsNLaDevice)
                    {
                        LogExtensions.Info(Log, $"Could not check supported triggers version capacity for device: {NetworkAddress}");
                    }
                    return 0;
                }
                CapabilityValue capability = CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload).Find(v => v.Type == CapabilityType.TriggerVersion);
                if (capability == null) return 0;
                return (byte)capability.GetValueInt32();
            }
        }

        public virtual byte SupportedEffectsVersion
        {
            get
            {
                if (CapabilitiesPayload == null || DefaultSettingsPayload == null)
                {
                    if (IsNLaDevice)
                    {
                        LogExtensions.Info(Log, $"Could not check supported effects version capacity for device: {NetworkAddress}");
                    }
                    return 0;
                }
                CapabilityValue capability = CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload).Find(v => v.Type == CapabilityType.EffectVersion);
                if (capability == null) return 0;
                return (byte)capability.GetValueInt32();
            }
        }

        public virtual void CheckDeviceCompatibility()
        {
            // IsNewer is only ever set to true here. A later compatible result does not clear it.
            if (AreVersionsUnsupported()) this.IsNewer = true;
        }

        public virtual bool AreVersionsUnsupported()
        {
            // Only product type 0 devices are checked. The checks run in order and stop at the
            // first failure: trigger version above 1, effect version above 3, then a control
            // layout missing from the table or equal to 6. For example, an effects version of 4
            // returns true after logging.
            if (this.IsNLaDevice)
            {
                if (HasUnsupportedTriggersVersion)
                {

                    LogExtensions.Error(Log, $"{DateTime.Now} The device has unsupported triggers version: {SupportedTriggersVersion}");
                    return true;
                }
                if (HasUnsupportedEffectsVersion)
                {

                    LogExtensions.Error(Log, $"{DateTime.Now} The device has unsupported effects version: {SupportedEffectsVersion}");
                    return true;
                }
                if (!ClairitySupportedControlLayout.ContainsKey(ControlLayout) ||
                    ControlLayout == 6)
                {

                    LogExtensions.Error(Log, $"{DateTime.Now} The device has unsupported ControlLayout: {ControlLayout}");
                    return true;
                }
            }
            return false;
        }

        public virtual bool HasUnsupportedTriggersVersion => SupportedTriggersVersion > ClairitySupportedTriggersVersion;

        public virtual bool HasUnsupportedEffectsVersion => SupportedEffectsVersion > ClairitySupportedEffectsVersion;

        /// <summary>
        /// Scene support needs a literal output plus effect version 2 for phase 1 and 3 for phase
        /// 2. A device reporting version 3 therefore supports both phases.
        /// </summary>
        public virtual bool SupportsScenePhase1 => HasLiteralOutput && SupportedEffectsVersion >= 2;

        public virtual bool SupportsScenePhase2 => HasLiteralOutput && SupportedEffectsVersion >= 3;

        /// <summary>
        /// These trim checks read MasterSettingsPayload directly and need it to be non-null.
        /// </summary>
        public virtual bool HasDigitalTrim => MasterSettingsPayload.GetValues().Any(p => p.Encoding == SettingsAddresses.DimDigitalTrim);

        public virtual bool HasLowVoltageTrim => MasterSettingsPayload.GetValues().Any(p => p.Encoding == SettingsAddresses.DimLowTrim);

        public virtual bool HasPcdTrim => MasterSettingsPayload.GetValues().Any(p => p.Encoding == SettingsAddresses.PCDTrim);

        public virtual bool HasPcd277Trim => MasterSettingsPayload.GetValues().Any(p => p.Encoding == SettingsAddresses.PCD277Trim);

        public virtual bool HasCombinedPhotocellAndLiteralOutput => HasCapability(CapabilityType.PcdLZero1_0v);

        /// <summary>
        /// This device has a literal output (Relay, 0-10v, or combined photocell)
        /// </summary>
        public virtual bool HasLiteralOutput => HasRelay || HasCombinedPhotocellAndLiteralOutput || (IsDimmable && !HasPhotocell);

        /// <summary>
        /// This device has a dedicated photocell that continues reporting when overridden
        /// </summary>
        public virtual bool HasPhotocell => HasCapability(CapabilityType.Photocell);

        /// <summary>
        /// Does this device have a native relay
        /// </summary>
        public virtual bool HasRelay => HasCapability(CapabilityType.Relay);

        public virtual bool HasOutput => HasCapability(CapabilityType.OutgoingMessageSupport);

        /// <summary>
        /// This device has a native occupancy sensor
        /// </summary>
        public virtual bool HasOccupancySensor => HasCapability(CapabilityType.Occupancy);

        public virtual bool HasMicrophonics => HasCapability(CapabilityType.Microphonics);

        public virtual bool SupportsPirSensitivity => AllSettingValues.Any(sv => sv.Encoding == SettingsAddresses.PirSensitivity);

        public virtual bool SupportsOpenOffice => AllSettingValues.Any(sv => sv.Encoding == SettingsAddresses.OpenOffice);

        public virtual bool SupportsFadeOffTime => AllSettingValues.Any(sv => sv.Encoding == SettingsAddresses.OccFadeTime);

        public virtual bool SupportsDimAfterTimeout => AllSettingValues.Any(sv => sv.Encoding == SettingsAddresses.OccDimTime);

        public virtual bool SupportsAutoSetPoint => AllSettingValues.Any(sv => sv.Encoding == SettingsAddresses.PhotocellOffset);

        /// <summary>
        /// It has a KeypadSupport capability, but is not a Bridge
        /// </summary>
        public virtual bool IsSwitch => HasCapability(CapabilityType.KeypadSupport) && !HasCapability(CapabilityType.UplinkBackbone);

        /// <summary>
        /// This device is a switch and has some defined control layout
        /// </summary>
        public virtual bool IsSceneSelector => IsSwitch && ClairitySupportedControlLayout.ContainsKey(ControlLayout) &&
                                               ClairitySupportedControlLayout[ControlLayout].SceneButtonCount > 0;

        /// <summary>
        /// It has a KeypadSupport capability, and is a Bridge (aka System Input)
        /// </summary>
        public virtual bool IsSystemInput => HasCapability(CapabilityType.KeypadSupport) && HasCapability(CapabilityType.UplinkBackbone);


        /// <summary>
        /// Returns null for non-switches or for layouts missing from the table, which is what
        /// callers can test before using the layout's button data.
        /// </summary>
        public virtual ControlLayoutDetail SwitchControlLayoutDetail => IsSwitch && ClairitySupportedControlLayout.ContainsKey(ControlLayout) ? ClairitySupportedControlLayout[ControlLayout] : null;

        public virtual bool IsBridge => HasCapability(CapabilityType.Bridge);

        /// <summary>
        /// It is an outdoor product (has an RP plug)
        /// </summary>
        public virtual bool IsOutdoor => HasCapability(CapabilityType.OutdoorRadioLinkPlug);

        /// <summary>
        /// Device supports a 0-10v output
        /// </summary>
        public virtual bool IsDimmable => HasCapability(CapabilityType.Dimming);

        /// <summary>
        /// Device supports IPS clusters/bias/bands (not IPS v2 driver clusters)
        /// </summary>
        public virtual bool SupportsIps => HasCapability(CapabilityType.IpsClusters);

        /// <summary>
        /// Touchless wake is granted either by its capability or by API version V8 and later, even
        /// when the capability is absent.
        /// </summary>
        public virtual bool SupportsTouchlessWake => HasCapability(CapabilityType.TouchlessWakeV2) || this.nLaApiVersion >= AirApiVersion.V8;

        public virtual bool SupportsNLaRepeater => HasCapability(CapabilityType.PwmRepeater);

        /// <summary>
        /// The highest version of the nLight AIR API supported by this device
        /// </summary>
        public virtual AirApiVersion nLaApiVersion
        {
            get
            {
                // HasCapability fills _capabilities when it returns true, which is what makes the
                // unguarded access on the next line valid. The same ordering is relied on by
                // DownstreamDeviceType.
                if (!HasCapability(CapabilityType.NlaApiVersion))
                {
                    return AirApiVersion.NotSet;
                }

                CapabilityValue value = _capabilities.FirstOrDefault(v => v.Type == CapabilityType.NlaApiVersion);
                if (value == null) return AirApiVersion.NotSet;

                return (AirApiVersion)value.GetValueInt32();
            }
        }

        private DownstreamDeviceType DownstreamDeviceType
        {
            get
            {
                if (HasCapability(CapabilityType.DownstreamDevice))
                {
                    // First cannot fail here, because HasCapability has just confirmed that a
                    // DownstreamDevice entry exists in the cache.
                    return (DownstreamDeviceType)_capabilities.First(v => v.Type == CapabilityType.DownstreamDevice).GetValueInt32();
                }
                return DownstreamDeviceType.None;
            }
        }

        /// <summary>
        /// A remote device is connected via purpose-built downstream radio device
        /// </summary>
        public virtual bool HasDownstreamDevice => DownstreamDeviceType == DownstreamDeviceType.Vertex;

        /// <summary>
        /// A remote device is connected via RS-485 connection
        /// </summary>
        public virtual bool HasExtSensor => DownstreamDeviceType == DownstreamDeviceType.Meter;

        private bool HasFirmwareVersionType(VersionType versionType)
        {
            bool result = false;
            try
            {
                // Any exception while reading the payload is swallowed and reported as the version
                // type being absent.
                result = FirmwareVersionPayload != null && FirmwareVersionPayload.GetValues(true).ContainsKey(versionType);
            }
            catch (Exception) { }

            return result;
        }

        /// <summary>
        /// Device has STM32 MCU firmware (Clairity Next+)
        /// </summary>
        public virtual bool HasSTM32L07Firmware => HasFirmwareVersionType(VersionType.FirmwareSTM32L07Version);

        /// <summary>
        /// Device has Maxzon M5 MCU firmware (Clairity)
        /// </summary>
        public virtual bool HasMAXZONM5Firmware => HasFirmwareVersionType(VersionType.FirmwareMaxzonM5Version);

        private bool CanReadCapabilities => CapabilitiesPayload != null && !CapabilitiesPayload.IsEmpty && DefaultSettingsPayload != null;

        public virtual bool HasCapability(CapabilityType capability)
        {
            // A failed read is not cached, so later calls retry once the payloads arrive. A
            // successful read is kept until CapabilitiesPayload or DefaultSettingsPayload is
            // replaced.
            if (_capabilities == null)
            {
                if (!CanReadCapabilities)
                {
                    if (this.IsNLaDevice)
                    {
                        LogExtensions.Info(Log, $"Could not check capabilities for device: {NetworkAddress}");
                    }
                    return false;
                }
                _capabilities = CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload);
            }
            return _capabilities.Exists(v => v.Type == capability);
        }

        /// <summary>
        /// The number of poles that this device supports
        /// </summary>
        public virtual int PoleCount => Math.Max(BroadcastingPoleCount, TrackingPoleCount);

        /// <summary>
        /// For a switch, ControlLayout is used as a dictionary key directly, so it must be present
        /// in the layout table. SwitchControlLayoutDetail checks for the key first, but these
        /// properties do not.
        /// </summary>
        public virtual HashSet<int> SceneButtonIndices => !IsSwitch ? new HashSet<int>() : ClairitySupportedControlLayout[ControlLayout].SceneButtonIndices;

        public virtual HashSet<int> WallpodButtonIndices => !IsSwitch ? new HashSet<int>() : ClairitySupportedControlLayout[ControlLayout].WallpodButtonIndices;


        /// <summary>
        /// The number of poles that this device supports
        /// </summary>
        public virtual int BroadcastingPoleCount
        {
            get
            {
                if (CapabilitiesPayload == null || DefaultSettingsPayload == null)
                {
                    if (IsNLaDevice)
                    {
                        LogExtensions.Info(Log, $"Could not check broadcasting poles feature for device: {NetworkAddress}");
                    }
                    return 0;
                }
                List<CapabilityValue> values = CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload);
                // The noise-floor capability, when present, takes precedence over the plain
                // broadcasting pole count. A device reporting both a noise floor of 3 and a pole
                // count of 2 returns 3.
                CapabilityValue piCapability = values.Find(v => v.Type == CapabilityType.BroadcastingPoleCount);
                CapabilityValue poleNoiseFloorCap = values.Find(v => v.Type == CapabilityType.PoleNoiseFloorValue);
                if (poleNoiseFloorCap != null)
                {
                    return poleNoiseFloorCap.GetValueInt32();
                }
                if (piCapability != null)
                {
                    return piCapability.GetValueInt32();
                }
                return 0;
            }
        }

        /// <summary>
        /// The number of poles that this device supports
        /// </summary>
        public virtual int TrackingPoleCount
        {
            get
            {
                if (CapabilitiesPayload == null || DefaultSettingsPayload == null)
                {
                    if (IsNLaDevice)
                    {
                        LogExtensions.Info(Log, $"Could not check tracking poles feature for device: {NetworkAddress}");
                    }
                    return 0;
                }
                List<CapabilityValue> values = CapabilitiesPayload.GetOrInferValues(DefaultSettingsPayload);
                CapabilityValue piCapability = values.Find(v => v.Type == CapabilityType.TrackingPoleCount);
                // The tracking count follows the same precedence but uses the second noise-floor
                // capability.
                CapabilityValue poleNoiseFloorCap = values.Find(v => v.Type == CapabilityType.PoleNoiseFloorValue2);
                if (poleNoiseFloorCap != null)
                {
                    return poleNoiseFloorCap.GetValueInt32();
                }
                if (piCapability != null)
                {
                    return piCapability.GetValueInt32();
                }
                return 0;
            }
        }

        public virtual byte[] GetMetaDataCrc()
        {
            byte[] bytes;
            List<byte[]> metaDataBytes = new List<byte[]>();

            // A null Label contributes a fixed block of 20 zero bytes, so an unnamed device still
            // hashes a deterministic name segment.
            byte[] nameBytes = Label != null ? System.Text.Encoding.UTF8.GetBytes(Label) : new byte[20];

            metaDataBytes.Add(nameBytes);
            // The chunk order is label, default settings, master settings, AIR local chunks, then
            // trigger-effect entries. Changing the order changes the CRC. DefaultSettingsPayload,
            // MasterSettingsPayload, AirLocalSettings and TriggerEffectAssociationCollection must
            // all be non-null here.
            metaDataBytes.Add(DefaultSettingsPayload.GetBytes());
            metaDataBytes.Add(MasterSettingsPayload.GetBytes());
            foreach (var chunk in AirLocalSettings)
            {
                metaDataBytes.Add(chunk.GetBytes());
            }

            foreach (var trigger in TriggerEffectAssociationCollection)
            {
                metaDataBytes.Add(trigger.GetBytes());
            }

            // The chunks are concatenated into one exactly sized buffer before the CRC is computed
            // over it.
            bytes = new byte[metaDataBytes.Sum(chunkBytes => chunkBytes.Length)];
            using (MemoryStream stream = new MemoryStream(bytes))
            {
                foreach (var bytes1 in metaDataBytes)
                {
                    stream.Write(bytes1, 0, bytes1.Length);
                }
            }

            uint mask = 0xEDB88320U;
            // BitConverter produces the bytes in host order, and the Reverse flips that order
            // before returning. DeviceCrc calls this method on every read, so the value is
            // recomputed each time.
            return BitConverter.GetBytes(BitHelper.ComputeCrc32(bytes, mask)).Reverse().ToArray();
        }

        #endregion Properties

        #region Methods

        public override EntityTypes.Device ToEntityType()
        {
            // DeviceType packs Capabilities into bits 16 and up and adds ScanResponseFlags below
            // them. Capabilities 3 and flags 5 give (3 << 16) + 5 = 196613.
            int cap = (int)Capabilities;
            int rf = (int)ScanResponseFlags;

            string firmwareProductNumber = null;
            if (FirmwareProductNumber != null)
            {
                firmwareProductNumber = BitHelper.BytesToHex(FirmwareProductNumber.ToBytes());
            }

            // Payloads are stored as their string forms and lists as JSON. Master settings fall
            // back to an empty string when null, while the default and other payloads stay null.
            return new EntityTypes.Device
            {
                Id = CloudId,
                GroupCloudId = GroupCloudId,
                SiteCloudId = SiteCloudId,
                GroupCoordinates = GroupCoordinates?.ToString(),
                DeviceType = ((cap << 16) + rf).ToString(),
                FirmwareVersionPayload = FirmwareVersionPayload?.ToString(),
                FirmwareProductNumber = firmwareProductNumber,
                ModelName = ModelNameAndDateCodePayload?.ToString(),
                NetworkAddress = NetworkAddress?.ToString(),
                IsCommissioned = IsCommissioned,
                Capabilities = CapabilitiesPayload?.ToString(),
                DefaultSettings = DefaultSettingsPayload?.ToString(),
                MasterSettings = MasterSettingsPayload?.ToString() ?? string.Empty,
                GlobalSettings = GlobalSettings == null
                    ? null
                    : JsonConvert.SerializeObject(GlobalSettings),
                AirLocalSettings = AirLocalSettings == null
                    ? null
                    : JsonConvert.SerializeObject(AirLocalSettings),
                PresetSceneTokens = PresetSceneTokens == null
                    ? null
                    : JsonConvert.SerializeObject(PresetSceneTokens),
                LegacyDefaultSettings = LegacyDefaultSettingsPayload?.ToString(),
                LegacyMasterSettings = LegacyMasterSettingsPayload?.ToString() ?? string.Empty,
                LegacyAirLocalSettings = LegacyAirLocalSettings == null
                    ? null
                    : JsonConvert.SerializeObject(LegacyAirLocalSettings),
                AssemblyNumber = ManufactureBlockPayload?.GetAssemblyNumberString(),
                DateCode = ManufactureBlockPayload?.GetDateCodeString(),
                ProductionCode = ManufactureBlockPayload?.GetProductionCodeString(),
                RFChannel = RFChannel,
                DeviceFlags = (int)DeviceFlags,
                TriggerEffectSettings = TriggerEffectSettings,
                Label = Label,
                MacId = MacId,
                Version = BitHelper.TimestampToString(Version),
                ProductType = ProductType,
                Details = Details
            };
        }

        private void SetFlag(DeviceStatusFlags flag)
        {
            // Bitwise helpers that add or remove one status bit without disturbing the others.
            DeviceFlags |= flag;
        }

        private void UnsetFlag(DeviceStatusFlags flag)
        {
            DeviceFlags &= ~flag;
        }

        #endregion Methods
    }
}
