/*
 * Gives each capability a device can report a fixed numeric identifier and tags it with a
 * Capability attribute that holds a display label and a second integer argument. The identifiers
 * fall into three groups. The first is a sequential block from 0x00 to 0x6A. The second is a
 * separate block from 0xFF00 to 0xFF0B. The third is a set of alias members that reuse earlier
 * values under other names. Every value is written out explicitly, so the order of declaration
 * never changes a number. Each alias shares its target's value, so converting that value back to a
 * name may give either member, which is why each alias repeats its target's label and second
 * argument.
 */
using System;

namespace ZalviRen.nLight.SensorNet.Capabilities
{
    /// <summary>
    /// Values are capability identifiers; the second Capability argument appears to be the size in
    /// bytes of the value, with 0 for a plain flag.
    /// </summary>
    public enum CapabilityType
    {
        /// <summary>
        /// The block from 0x00 to 0x4A is contiguous; keep new identifiers unique and in sequence.
        /// </summary>
        [Capability("Packet Pending", 0)]
        PacketPending = 0x00,

        /// <summary>
        /// Values are assigned by hand, so a new member needs a number no other member uses;
        /// reusing a number would quietly make the new name an alias of an existing capability
        /// rather than a new one.
        /// </summary>
        [Capability("Global Tracking Pole Count", 1)]
        TrackingPoleCount = 0x01,

        [Capability("Global Broadcast Pole Count", 1)]
        BroadcastPoleCount = 0x02,

        [Capability("WiFi Device", 1)]
        IsWiFi = 0x03,

        /// <summary>
        /// Entries labelled Obsolete keep their numbers. Deleting one would leave a gap without
        /// renumbering the rest, but giving its number to a new member would make two unrelated
        /// capabilities share a value.
        /// </summary>
        [Capability("Setting Packet Count (Obsolete)", 1)]
        SettingsPacketCount = 0x04,

        [Capability("Status Packet Count (Obsolete)", 1)]
        StatusPacketCount = 0x05,

        /// <summary>
        /// The value for this one is two bytes wide.
        /// </summary>
        [Capability("Minimum Required SensorView Version", 2)]
        SensorViewVersion = 0x06,

        [Capability("Scene Selector Preset Support", 0)]
        SceneSelectorPresets = 0x07,

        [Capability("Settings Packet Version (Obsolete)", 1)]
        SettingsVersion = 0x08,

        [Capability("Maximum Known Identifier", 1)]
        MaxIdentifierKnownToDevice = 0x09,

        [Capability("Occupancy Sensor", 0)]
        HasOccupancySensor = 0x0A,

        [Capability("Daylighting Sensor", 0)]
        HasPhotocell = 0x0B,

        [Capability("Dimming", 0)]
        IsDimmable = 0x0C,

        [Capability("Relay", 0)]
        HasRelay = 0x0D,

        [Capability("Switch", 0)]
        IsSwitch = 0x0E,

        [Capability("Current Sensing", 0)]
        HasCurrentSensing = 0x0F,

        [Capability("Has Sleep Mode", 0)]
        HasSleepMode = 0x10,

        [Capability("Global Photocell Broadcasting", 0)]
        CanBroadcastGlobalPhotocell = 0x11,

        [Capability("Graphic WallPod", 0)]
        IsGraphicWallPod = 0x12,

        [Capability("Gateway Screen", 0)]
        IsGateway2Screen = 0x13,

        [Capability("Scene Selector DX", 0)]
        IsSceneSelectorSdx = 0x14,

        [Capability("Bridge", 0)]
        IsBridge = 0x15,

        [Capability("ConnectionType", 1)]
        ConnectionType = 0x16,

        /// <summary>
        /// The labels from ConnectionType to HasKeyValueHealth, and PlatformType, are written like
        /// member names rather than spaced words; the label is free text, and nothing in this enum
        /// ties it to the member name.
        /// </summary>
        [Capability("HasNumericVersion", 0)]
        HasNumericVersion = 0x17,

        [Capability("HasKeyValueHealth", 0)]
        HasKeyValueHealth = 0x18,

        [Capability("Max AirCover Bindings", 1)]
        MaxAirCoverBindings = 0x19,

        [Capability("PlatformType", 1)]
        PlatformType = 0x1A,

        /// <summary>
        /// CCTRange and SensorViewVersion are the only two entries whose second argument is 2;
        /// every other entry uses 0, 1 or 4.
        /// </summary>
        [Capability("CCT Range", 2)]
        CCTRange = 0x1B,

        [Capability("Do Not Update", 0)]
        DoNotUpdate = 0x1C,

        [Capability("Arm Cortex", 0)]
        ArmCortex = 0x1D,

        [Capability("Relay Position", 1)]
        RelayPosition = 0x1E,

        [Capability("Card Number", 1)]
        CardNumber = 0x1F,

        /// <summary>
        /// The only entry here whose value is four bytes wide.
        /// </summary>
        [Capability("Card Master Addr", 4)]
        CardMasterAddress = 0x20,

        [Capability("Is Slave", 0)]
        IsSlave = 0x21,

        [Capability("Panel Label", 0)]
        PanelLabel = 0x22,

        [Capability("Timezone DB Version", 1)]
        TimezoneDBVersion = 0x23,

        [Capability("Supports Labels Json", 0)]
        SupportsLabelsJson = 0x24,

        /// <summary>
        /// SupportsEventing (0x25, second argument 1) and SupportsEventingFeatures (0x35, second
        /// argument 0) are separate identifiers with similar labels, so choosing the wrong one
        /// reads a different capability.
        /// </summary>
        [Capability("Supports Eventing", 1)]
        SupportsEventing = 0x25,

        [Capability("Has Microphone", 0)]
        HasMicrophone = 0x26,

        [Capability("NLight AIR API Version", 1)]
        NLightAirApiVersion = 0x27,

        [Capability("Supports VLC Indoor Positioning Commands", 0)]
        SupportsIps = 0x28,

        [Capability("Supports Exert to Absolute Level", 0)]
        SupportsAbsoluteExert = 0x29,

        [Capability("Number of Curtsy Outputs", 1)]
        CurtsyOutputCount = 0x2A,

        [Capability("NLight Air Local Tracking Pole Count", 1)]
        NLightAirLocalTrackingPoleCount = 0x2B,

        [Capability("NLight Air Local Broadcast Pole Count", 1)]
        NLightAirLocalBroadcastPoleCount = 0x2C,

        [Capability("Supports SHA1 Hashing Algorithm", 0)]
        SupportsSHA1Hash = 0x2D,

        [Capability("Supported Triggers Version", 1)]
        SupportedTriggersVersion = 0x2E,

        [Capability("Supported Effects Version", 1)]
        SupportedEffectsVersion = 0x2F,

        [Capability("Trigger Effect Association Capacity", 1)]
        TriggerEffectAssociationCapacity = 0x30,

        [Capability("Control Layout", 1)]
        ControlLayout = 0x31,

        [Capability("Has Combined Photocell and Literal Output", 0)]
        HasCombinedPhotocellAndLiteralOutput = 0x32,

        /// <summary>
        /// IsSleepy (0x33) is a different identifier from HasSleepMode (0x10) and its alias
        /// SleepMode.
        /// </summary>
        [Capability("Is Sleepy", 0)]
        IsSleepy = 0x33,

        [Capability("Device is intended for outdoor use", 0)]
        IsOutdoor = 0x34,

        [Capability("Device supports eventing features", 0)]
        SupportsEventingFeatures = 0x35,

        [Capability("Networkable option", 1)]
        IsNetworkable = 0x36,

        [Capability("Has customized factory defaults using the key/value pair mechanism", 0)]
        HasCustomFactoryDefaults = 0x37,

        [Capability("Supports Curtsy", 0)]
        SupportsCurtsy = 0x38,

        [Capability("Downstream device support", 1)]
        HasDownstreamDevice = 0x39,

        [Capability("Details about resolution, color depth and supported image formats", 1)]
        DisplayFeatures = 0x3A,

        [Capability("Version of BACnet control channel interface supported by the device (nECY/gateway only)", 1)]
        BacnetControlChannelVersion = 0x3B,

        [Capability("Version of UTS API supported by the device", 1)]
        UtsApiVersion = 0x3C,

        [Capability("Device supports Settings Key-Value pair. Reports supported KVP settings version.", 1)]
        SettingsKeyValuePairVersion = 0x3D,

        /// <summary>
        /// The label may quote protocol details, as this one quotes a subject number, but within
        /// this enum it is only display text and is never parsed.
        /// </summary>
        [Capability("Device has a Real-Time-Clock which can be accessed over the bus and supports using Subject 0x5C as 'nPod-GFX' write time to RTC", 0)]
        HasRealTimeClock = 0x3E,

        [Capability("Version of DTC API supported by the device", 1)]
        DtcApiVersion = 0x3F,

        [Capability("Supported Encryption Version", 1)]
        SupportedEncryptionVersion = 0x40,

        [Capability("Version of super control channels supported by the device (nECY/gateway only)", 1)]
        SupportedSuperCtrlChannelsVersion = 0x41,

        [Capability("The supported Dali protocol API version by the nLight device", 1)]
        SupportedNLightDaliApiVersion = 0x42,

        [Capability("Device supports Channel Curtsy feature", 0)]
        SupportsChannelCurtsy = 0x43,

        /// <summary>
        /// TouchlessWake (0x44) and TouchlessWakeV2 (0x64) are distinct identifiers, as are
        /// LocalAirSettings (0x55) and LocalAirSettingsV2 (0x56); a V2 name is not an alias of its
        /// base name.
        /// </summary>
        [Capability("Supports touchless wake", 0)]
        TouchlessWake = 0x44,

        [Capability("Supports NLight AIR Repeater", 0)]
        SupportsNLightAirRepeater = 0x45,

        [Capability("Supports Remote Connectivity", 0)]
        SupportsRemoteConnectivity = 0x46,

        [Capability("Supports device displayed name", 1)]
        SupportsDisplayName = 0x47,

        [Capability("Supports green screen cache request", 0)]
        SupportsGreenScreenCachedRequests = 0x48,

        [Capability("Supports extended label", 0)]
        SupportsExtendedLabel = 0x49,

        [Capability("Has external inputs (generic system inputs)", 0)]
        HasExternalInputs = 0x4A,

        /// <summary>
        /// Identifiers of later firmware, numbered on from 0x4B.
        /// </summary>
        [Capability("AIR local channel mask is volatile", 0)]
        AirLocalChannelMaskVolatile = 0x4B,

        [Capability("AIR local settings are volatile", 0)]
        AirLocalVolatile = 0x4C,

        [Capability("Broadcast poll limit", 1)]
        BroadcastPollLimit = 0x4D,

        [Capability("Button count", 1)]
        ButtonCount = 0x4E,

        [Capability("Dumb hybrid", 0)]
        DumbHybrid = 0x4F,

        [Capability("Enable feedback", 0)]
        EnableFeedback = 0x50,

        [Capability("Gateway mode", 0)]
        GatewayMode = 0x51,

        [Capability("Graphic wallpod mode host", 0)]
        GraphicWallpodModeHost = 0x52,

        [Capability("Graphic wallpod mode receiver", 0)]
        GraphicWallpodModeReceiver = 0x53,

        [Capability("Group", 0)]
        Group = 0x54,

        [Capability("Local AIR settings", 0)]
        LocalAirSettings = 0x55,

        [Capability("Local AIR settings version 2", 0)]
        LocalAirSettingsV2 = 0x56,

        [Capability("Migration group member", 0)]
        MigrationGroupMember = 0x57,

        /// <summary>
        /// NlightVersion (0x58) is separate from NLightAirApiVersion (0x27) and its alias
        /// NlaApiVersion, despite the similar names.
        /// </summary>
        [Capability("nLight version", 1)]
        NlightVersion = 0x58,

        [Capability("Occupancy engine", 0)]
        OccupancyEngine = 0x59,

        [Capability("Dimming output", 0)]
        OutDimming = 0x5A,

        [Capability("Switched relay output", 0)]
        OutProductSwitchedRelay = 0x5B,

        [Capability("Photo eye module", 0)]
        PhotoEyeModule = 0x5C,

        [Capability("Pole noise floor value", 1)]
        PoleNoiseFloorValue = 0x5D,

        [Capability("Pole noise floor value 2", 1)]
        PoleNoiseFloorValue2 = 0x5E,

        /// <summary>
        /// Repeater (0x5F), nLaRepeating (0x69) and SupportsNLightAirRepeater (0x45) are three
        /// separate identifiers.
        /// </summary>
        [Capability("Repeater", 0)]
        Repeater = 0x5F,

        [Capability("Reports network mode", 0)]
        ReportNetworkMode = 0x60,

        [Capability("Scene station DX", 0)]
        ScenestationSdx = 0x61,

        [Capability("Sensed motion", 0)]
        SensedMotion = 0x62,

        [Capability("Switch API version", 1)]
        SwitchApiVersion = 0x63,

        [Capability("Supports touchless wake version 2", 0)]
        TouchlessWakeV2 = 0x64,

        [Capability("Tracker poll count", 1)]
        TrackerPollCount = 0x65,

        [Capability("Uplink backbone", 0)]
        UplinkBackbone = 0x66,

        [Capability("0-10V latch", 0)]
        ZeroTenVLatch = 0x67,

        [Capability("0-10V unlatch", 0)]
        ZeroTenVUnLatch = 0x68,

        [Capability("nLight AIR repeating", 0)]
        nLaRepeating = 0x69,

        /// <summary>
        /// 0x6A is the highest value in the sequential block, so the next free number in that run
        /// is 0x6B, still well below the 0xFF00 range.
        /// </summary>
        [Capability("Outgoing message support", 0)]
        OutgoingMessageSupport = 0x6A,
        
        /// <summary>
        /// Values from 0xFF00 up sit apart from the sequential block; 0xFF06 is not used.
        /// </summary>
        [Capability("Supports Global Channels", 0)]
        SupportsGlobals = 0xFF00,

        /// <summary>
        /// Every value in the sequential block fits in one byte, but values from 0xFF00 up need at
        /// least 16 bits.
        /// </summary>
        [Capability("Has Output", 0)]
        HasOutput = 0xFF01,

        [Capability("Supports Screen Saver", 0)]
        SupportsScreenSaver = 0xFF02,

        [Capability("Supports Relay Load", 0)]
        SupportsRelayLoad = 0xFF03,

        [Capability("Supports Arbitrary Switch Broadcast", 0)]
        SupportsArbitrarySwitchBroadcast = 0xFF04,

        [Capability("Wireless Device", 0)]
        IsWireless = 0xFF05,

        [Capability("Tracks Switch Only", 0)]
        TracksSwitchOnly = 0xFF07,

        [Capability("Pole Doesn't Support Globals", 0)]
        PoleWithoutGlobal = 0xFF08,

        [Capability("Supports Super Channels", 0)]
        SupportsSuperChannels = 0xFF09,

        [Capability("Supports Relay And Dimmer", 0)]
        SupportsRelayAndDimmer = 0xFF0A,

        /// <summary>
        /// 0xFF0B is the highest identifier; the alias members that follow add no new values.
        /// </summary>
        [Capability("Is Device", 0)]
        IsDevice = 0xFF0B,

        /// <summary>
        /// Names other versions use for the identifiers above.
        /// </summary>
        [Capability("Occupancy Sensor", 0)]
        Occupancy = HasOccupancySensor,

        [Capability("Daylighting Sensor", 0)]
        Photocell = HasPhotocell,

        [Capability("Dimming", 0)]
        Dimming = IsDimmable,

        [Capability("Relay", 0)]
        Relay = HasRelay,

        [Capability("Switch", 0)]
        Switch = IsSwitch,

        /// <summary>
        /// KeypadSupport and Switch both alias IsSwitch, so three names share 0x0E, and converting
        /// 0x0E to a name can yield any of them.
        /// </summary>
        [Capability("Switch", 0)]
        KeypadSupport = IsSwitch,

        [Capability("Has Sleep Mode", 0)]
        SleepMode = HasSleepMode,

        [Capability("Bridge", 0)]
        Bridge = IsBridge,

        /// <summary>
        /// BroadcastingPoleCount takes the value of BroadcastPoleCount, 0x02, and repeats that
        /// member's label and second argument exactly.
        /// </summary>
        [Capability("Global Broadcast Pole Count", 1)]
        BroadcastingPoleCount = BroadcastPoleCount,

        [Capability("NLight AIR API Version", 1)]
        NlaApiVersion = NLightAirApiVersion,

        [Capability("Supported Triggers Version", 1)]
        TriggerVersion = SupportedTriggersVersion,

        [Capability("Supported Effects Version", 1)]
        EffectVersion = SupportedEffectsVersion,

        [Capability("Has Microphone", 0)]
        Microphonics = HasMicrophone,

        [Capability("Downstream device support", 1)]
        DownstreamDevice = HasDownstreamDevice,

        [Capability("Supports VLC Indoor Positioning Commands", 0)]
        IpsClusters = SupportsIps,

        /// <summary>
        /// PwmRepeater aliases SupportsNLightAirRepeater (0x45), not the separate Repeater
        /// identifier at 0x5F.
        /// </summary>
        [Capability("Supports NLight AIR Repeater", 0)]
        PwmRepeater = SupportsNLightAirRepeater,

        /// <summary>
        /// Changing an alias's label or second argument without making the same change on its
        /// target would make the attribute data depend on which of the two names a lookup reaches.
        /// </summary>
        [Capability("Device is intended for outdoor use", 0)]
        OutdoorRadioLinkPlug = IsOutdoor,

        /// <summary>
        /// An alias is bound to its target by value, so renumbering a target also moves every alias
        /// that names it; this one would follow HasCombinedPhotocellAndLiteralOutput away from
        /// 0x32.
        /// </summary>
        [Capability("Has Combined Photocell and Literal Output", 0)]
        PcdLZero1_0v = HasCombinedPhotocellAndLiteralOutput
    }
}
