/*
 * Gives every setting the library handles one int code, set outright on each member, so gaps stay
 * open and adding a member with its own value shifts nothing. Codes 1 to 239 form the base block,
 * 1001 to 1011 the per-remote-device global settings, and 2001 and 2005 the scene settings. Each
 * name after SwitchContactType either reuses a base code, which makes it an alias of that setting,
 * or takes its own code from 383 to 517. Because aliases share a value, a code that is read back
 * or printed cannot show which name was used to set it.
 */
using System.Linq;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// The enum is backed by int, so codes cast to and from int unchanged. Casting an unnamed code
    /// such as 7 or 59 still succeeds; the result just has no name.
    /// </summary>
    public enum SettingType : int
    {
        ActiveScreenBrightness = 1,
        AdcPhotocellOnOff = 2,

        AdrLevelHigh = 3,
        AdrLevelLow = 4,
        AdrLevelMedium = 5,

        AdrSheddingLow = 6,
        /// <summary>
        /// These are derived from AdrSheddingLow: 6 + 2 gives 8 here and 6 + 4 gives 10 below.
        /// Moving the base moves both, and 7, 9 and 11 stay unnamed.
        /// </summary>
        AdrSheddingMax = AdrSheddingLow + 2,
        AdrSheddingMedium = AdrSheddingLow + 4,

        AdrTracking = 12,

        AduraInputAction = 13,
        AutoSetPoint = 14,
        BlinkWarning = 15,
        ButtonAction = 16,
        /// <summary>
        /// The name another version gives the button action setting.
        /// </summary>
        ButtonRole = ButtonAction,
        ButtonEnabled = 17,
        CloudDetection = 18,
        ColorNumber = 19,
        ColorNumberSwTracking = 20,
        ColorNumberSwitchTrackingChannels = 21,
        ColorTempGlobalTrackingChannels = 22,
        ColorTempGlobalTrackingEnable = 23,
        ColorTempSwTracking = 24,
        ColorTempSwitchTrackingChannels = 25,
        ColorTemperaturePercent = 26,
        ContrastLevel = 27,
        CustomColor = 28,
        /// <summary>
        /// CustomColor1 to CustomColor8 add 1 to 8 to the base of 28, filling 29 to 36.
        /// DayLightingMode takes the next code, 37, so a ninth color built the same way would
        /// collide with it.
        /// </summary>
        CustomColor1 = CustomColor + 1,
        CustomColor2 = CustomColor + 2,
        CustomColor3 = CustomColor + 3,
        CustomColor4 = CustomColor + 4,
        CustomColor5 = CustomColor + 5,
        CustomColor6 = CustomColor + 6,
        CustomColor7 = CustomColor + 7,
        CustomColor8 = CustomColor + 8,
        DayLightingMode = 37,
        DaylightDimmingRate = 38,
        DaylightLevelBright = 39,
        DaylightLevelDim = 40,
        DaylightMethod = 41,
        DeadbandExternalPcell = 42,
        DimWhenHeld = 43,
        DimmingAlwaysOn = 44,
        DimmingCurve = 45,
        DimmingLevel = 46,
        DimmingRate = 47,
        DualZoneOffPoint = 48,
        DualZoneOffset = 49,
        DualZonePhotocellMode = 50,
        ExternalOccupancySensorType = 51,
        FadeDownTimeOccupancy = 52,
        FadeOffTime = 53,
        FadeOnTime = 54,
        FastRampRate = 55,
        FollowPhotocellMode = 56,
        GfxPasswordProtection = 57,
        GfxScreenOrder = 58,
        GlobalOccBroadcast = 60,
        GlobalOccTracking = 61,
        GlobalPCellBroadcast = 62,
        GlobalPCellTracking = 63,
        GlobalSwBroadcast = 64,
        GlobalSwTracking = 65,
        HighEndAduraTrim = 66,
        HighEndInputTrim = 67,
        HighEndTrim = 68,
        /// <summary>
        /// Codes 69 to 71 have no name here, nor do 73, 76 and 77 below. Since every value is
        /// explicit, these gaps are never filled implicitly.
        /// </summary>
        HundredHourBurnIn = 72,
        IdleScreenBrightness = 74,
        IdleTimeUntilDim = 75,
        InputDeadbandTrim = 78,
        InputEnabled = 79,
        InputHighTrim = 80,
        InputLowTrim = 81,
        InputMiddleTrim = 82,
        InterBridgeGlobalOccupancyBcast = 83,
        InterBridgeGlobalPhotocellBcast = 84,
        InvertRelayLogic = 85,
        LampType = 86,
        Led = 87,
        LineVoltage = 88,
        LineVoltageExt = 89,
        LoadFaultProtection = 90,
        /// <summary>
        /// Codes follow the order of the names, not the group number: LocalGroup10 is 92, between
        /// LocalGroup1 (91) and LocalGroup2 (93), and LocalGroup9 is 100.
        /// </summary>
        LocalGroup1 = 91,
        LocalGroup10 = 92,
        LocalGroup2 = 93,
        LocalGroup3 = 94,
        LocalGroup4 = 95,
        LocalGroup5 = 96,
        LocalGroup6 = 97,
        LocalGroup7 = 98,
        LocalGroup8 = 99,
        LocalGroup9 = 100,
        LocalOccupancyOnly = 101,
        LocalPhotocellOnly = 102,
        LocalSwitchOnly = 103,
        LouverPhotocellDelay = 104,
        LouverPhotocellPulse = 105,
        LouverStrokeTime = 106,
        LouverSwitchDelay = 107,
        LouverSwitchPulse = 108,
        LowEndAduraTrim = 109,
        LowEndInputTrim = 110,
        LowEndTrim = 111,
        MaintainDimLevelWhenVacant = 115,
        MaintainDimOpenOfficeGlobal = 116,
        MaintainDimOpenOfficeLocal = 117,
        MaxLightOutput = 118,
        MicrophoneEnabled = 119,
        MicrophoneGracePeriod = 120,
        Microphonics = 121,
        MiddleInputTrim = 122,
        MloBroadcastChannel = 123,
        MloHigh = 124,
        MloLow = 125,
        MloMode = 126,
        MlvModeEnabled = 127,
        MomentaryRelay = 128,
        MorningSunInhibit = 129,
        N80n100 = 130,
        NClassMode = 131,
        NIOBTOutputPower = 132,
        NightLightBrightness = 133,
        NioInput = 134,
        NioRlxInput = 136,
        OccPolarity = 138,
        OccSlowRamp = 139,
        OccupancyBroadcastChannel = 140,
        OccupancyBroadcasting = 141,
        OccupancyPirSensitivity = 142,
        OccupancyTracking = 143,
        OccupancyTrackingChannels = 144,
        OccupiedBrightLevel = 145,
        OffPressOccupancyExpiration = 148,
        OffPressTimedExpiration = 149,
        OperatingMode = 150,
        Override = 151,
        OverrideInputState = 152,
        PIRSensitivity = 153,
        PatternNumber3Cell = 154,
        PatternNumber5Cell = 155,
        PatternNumber9Cell = 156,
        PcdFrequency = 157,
        PhaseCutDimmingType = 158,
        PhotoControlDemo = 159,
        PhotoScale0 = 160,
        PhotoScale10 = 161,
        PhotocellBroadcastChannel = 162,
        PhotocellBroadcasting = 163,
        PhotocellDimmingRangeHigh = 164,
        PhotocellDimmingRangeLow = 165,
        PhotocellMode = 166,
        PhotocellTracking = 167,
        PhotocellTrackingChannels = 168,
        PhotocellTransitionOff = 169,
        PhotocellTransitionOn = 172,
        PredictiveExitTime = 173,
        PredictiveGracePeriod = 174,
        PresetVisible = 175,
        ProfileOverride = 176,
        ProfileSlowRamp = 177,
        PushButtonOperation = 178,
        ReducedTurnon = 179,
        RelayAlwaysOn = 180,
        RelayEndState = 181,
        RelayThrowDelay = 182,
        RevolutionBinding = 183,
        RubikFactoryTestMode = 184,
        SceneEnable = 185,
        SceneExpirationBlink = 186,
        SceneExpirationTime = 187,
        SceneVisible = 188,
        ScreenBacklightTimeout = 189,
        ScreenBacklightTimeoutDTC = 190,
        ScreenBacklightTimeoutUTS = 191,
        ScreenOffTimeoutDTC = 192,
        ScreenSaverMode = 193,
        ScreenSaverTimeout = 194,
        ScreenSaverTimeoutUTS = 195,
        SemiAutoGracePeriod = 196,
        SensorLed = 199,
        SensorTimeout = 200,
        SetPointBright = 201,
        SetPointDim = 203,
        SetPointOnesDigit = 205,
        SetPointTensDigit = 206,
        SetupScreenTimeout = 208,
        SetupScreenTimeoutUTS = 209,
        SlowRampRate = 210,
        SpecialModes = 212,
        SpecialSwitchTrackingMode = 215,
        SpeedPercent = 216,
        SpeedSwTracking = 217,
        SpeedSwitchTrackingChannels = 218,
        StartToHigh = 219,
        SunlightDiscountFactor = 220,
        SweepExitTime = 222,
        SweepGracePeriod = 223,
        SwitchBroadcastChannel = 224,
        SwitchBroadcasting = 225,
        SwitchTracking = 226,
        SwitchTrackingChannels = 227,
        SystemInputMode = 228,
        TempFaultProtection = 229,
        TimeDelay = 230,
        TimedOverrideDelay = 233,
        UnlimitedPhotocellDimming = 234,
        UnoccupiedDimLevel = 235,
        WallPodDimmingAdjustments = 238,
        /// <summary>
        /// WallPodVisible, 239, is the highest base code. Every own-numbered name below lies from
        /// 383 to 517, between this code and 1001.
        /// </summary>
        WallPodVisible = 239,

        //---- 1000 - Global settings that can be done per remote device

        /// <summary>
        /// Global output feedback controls which output signals from a remote room
        /// controller are honored across a bridge
        /// </summary>
        GlobalOutputFeedback = 1001,
        /// <summary>
        /// Codes 1001 to 1011 run without gaps, ending at GlobalTrackingChannels.
        /// </summary>
        GlobalSwitchTracking = 1002,
        GlobalPhotocellTracking = 1003,
        /// <summary>
        /// These are separate codes from the similarly named 60 to 65 above:
        /// GlobalOccupancyTracking is 1004 while GlobalOccTracking is 61, so a lookup by code
        /// treats them as different settings.
        /// </summary>
        GlobalOccupancyTracking = 1004,
        GlobalSwitchBroadcasting = 1005,
        GlobalPhotocellBroadcasting = 1006,
        GlobalOccupancyBroadcasting = 1007,
        GlobalOccupancyBroadcastChannel = 1008,
        GlobalPhotocellBroadcastChannel = 1009,
        GlobalSwitchBroadcastChannel = 1010,
        GlobalTrackingChannels = 1011,

        //---- 2000 - Scene settings include all the above changing set points into
        // what scene's use

        SetPoint = 2001,
        /// <summary>
        /// In the scene block only 2001 and 2005 have names; 2002 to 2004 are unnamed.
        /// </summary>
        SwitchContactType = 2005,

        /// <summary>
        /// Setting types of other device generations (the Redbox and OnRamp programs name them);
        /// a type with an encoding of the same name has that encoding's number. The names under
        /// which the behavior, controls, preset, offset and photocell jobs read and write a setting
        /// above share its value: each job's broadcast and tracking pairs, and the tracking of
        /// preset channels, are the occupancy, photocell and switch broadcasting and tracking
        /// settings, as the values 2 and 1 they write and their channel masks show.
        /// </summary>
        AC_ButtonsAssignment_Enumerated = 383,
        /// <summary>
        /// The own numbers in this block are all distinct from one another and from the base and
        /// global codes.
        /// </summary>
        AC_RecvPacketsForSwitching_Boolean = 384,
        /// <summary>
        /// This is PhotocellBroadcastChannel, 162. Because two names share one value, a switch can
        /// list only one of them, since a second case label with the same value does not compile.
        /// ToString on 162 may return either name.
        /// </summary>
        AE_BroadcastChannel_Enumerated = PhotocellBroadcastChannel,
        AE_BroadcastInterval_Seconds_x10 = 386,
        AE_BroadcastOutput_Enumerated = 387,
        AE_DualZoneOffset_Integer = DualZoneOffset,
        AE_EnableBroadcast_Boolean = PhotocellBroadcasting,
        AE_ListenAmbientEnable_Boolean = PhotocellTracking,
        AE_ReceiveChannel_Enumerated = PhotocellTrackingChannels,
        /// <summary>
        /// The name the NCONFIG zone device converter gives the high end trim (its encodings are the
        /// HighEndTrim ones).
        /// </summary>
        AmbientBrightness = HighEndTrim,
        /// <summary>
        /// This is 230, the TimeDelay code. Six names in this block share 230: this one,
        /// OccupancyEnableAfterSceneChange, OccupancyGroupADelayTime, SensorOccupancyTime,
        /// WS_BA1BroadcastHoldTime_Seconds_x10 and WS_FadeToOffTime_Seconds_x10.
        /// </summary>
        AutoPowerAllPercent = TimeDelay,
        Broadcast = 395,
        BroadcastChannelByPole = SwitchBroadcastChannel,
        /// <summary>
        /// Despite its name this is SwitchBroadcasting, 225, not an occupancy code; a name here
        /// does not show which base setting it reads.
        /// </summary>
        BroadcastOccupancyChannel = SwitchBroadcasting,
        /// <summary>
        /// The four BroadcastScene names take photocell and occupancy broadcast codes: 162, 163,
        /// 141 and 140, in the order listed.
        /// </summary>
        BroadcastSceneDataSceneDiyFile = PhotocellBroadcastChannel,
        BroadcastSceneDataSceneSetFile = PhotocellBroadcasting,
        BroadcastSceneDataValueSet = OccupancyBroadcasting,
        BroadcastSceneSetDataValue = OccupancyBroadcastChannel,
        /// <summary>
        /// This refers forward to TimeClockFadeLevel, declared further down as 477. C# resolves
        /// such a reference at compile time, so this member is 477, as are WallpodFullyRaised and
        /// WS_CurrentLightLevel_Percent.
        /// </summary>
        ChannelDimmingLevel = TimeClockFadeLevel,
        /// <summary>
        /// Both this name and MaxOutput below are IdleTimeUntilDim, 75.
        /// </summary>
        ChannelDimmingValue = IdleTimeUntilDim,
        /// <summary>
        /// ChannelTimeoutMode, OccupancySensorTrackingProperties, TimeClockMode and
        /// WS_LightingLevelControl_Enumerated all equal WallPodDimmingAdjustments, 238.
        /// </summary>
        ChannelTimeoutMode = WallPodDimmingAdjustments,
        /// <summary>
        /// The name the NCONFIG zone device converter gives the low end trim.
        /// </summary>
        DaylightBrightness = LowEndTrim,
        DaylightHarvestingConfiguration = 406,
        /// <summary>
        /// DaylightingGroupA is 163 and DaylightingGroupAChannels is 162, which is the photocell
        /// broadcast pair.
        /// </summary>
        DaylightingGroupA = PhotocellBroadcasting,
        DaylightingGroupAChannels = PhotocellBroadcastChannel,
        /// <summary>
        /// DaylightMethod, 41, is shared with DH_forward_OR_standby and
        /// DimmingOccupancyEnableAfterDiyChange.
        /// </summary>
        DaylightingGroupAEnableStatus = DaylightMethod,
        DaylightTrackChannels = PhotocellTrackingChannels,
        DefaultDimmingLevel = OccupiedBrightLevel,
        /// <summary>
        /// DualZoneOffset, 49, has five other names: AE_DualZoneOffset_Integer, this one,
        /// DualZoneDimming, LightLevel and SensorDaylightingLevel.
        /// </summary>
        DefaultInhibitDimLevel = DualZoneOffset,
        DH_apply_to_broadcast_position = PhotocellTracking,
        DH_broadcast_position = PhotocellBroadcastChannel,
        DH_channel_override_subarea_zero = PhotocellBroadcasting,
        DH_forward_OR_standby = DaylightMethod,
        /// <summary>
        /// DH_trim has its own code, 417, and is not one of the trim aliases such as HighEndTrimPct
        /// (68) or Trim (111).
        /// </summary>
        DH_trim = 417,
        DimmingOccupancyEnableAfterDiyChange = DaylightMethod,
        DisableFeatureSet = 419,
        DualZoneDimming = DualZoneOffset,
        Enable_DH_AS_OCC = 421,
        GroupTrackingChannels = SwitchTrackingChannels,
        GroupTrackingEnable = SwitchTracking,
        /// <summary>
        /// The name the NCONFIG trim levels and behaviors give the high end trim.
        /// </summary>
        HighEndTrimPct = HighEndTrim,
        LedSdx2Mode = 425,
        LedSdxMode = 426,
        LightLevel = DualZoneOffset,
        /// <summary>
        /// This has the same code as SetPointBright, 201, as does LightSetPoint_fc at the end.
        /// </summary>
        LightLevelSetPointAutomatic = SetPointBright,
        LocalControlChannel = SwitchTrackingChannels,
        /// <summary>
        /// The name the NCONFIG trim levels and behaviors give the low end trim.
        /// </summary>
        LowEndTrimPct = LowEndTrim,
        MaxOutput = IdleTimeUntilDim,
        /// <summary>
        /// The three MediaMaskTracking names take the occupancy, photocell and switch tracking
        /// channel codes: 144, 168 and 227.
        /// </summary>
        MediaMaskTracking = OccupancyTrackingChannels,
        MediaMaskTrackingLUX = PhotocellTrackingChannels,
        MediaMaskTrackingOverride = SwitchTrackingChannels,
        /// <summary>
        /// The name the OnRamp zone device converter gives the high end trim (its encodings are the
        /// HighEndTrim ones).
        /// </summary>
        MinimumLightLevel = HighEndTrim,
        Mode = 437,
        /// <summary>
        /// This name has its own code, 438, while OccupancyChannelByPole just below is 168; names
        /// alike here do not mean related codes.
        /// </summary>
        OccupancyAutoOnChannelByPole = 438,
        /// <summary>
        /// OccupancyChannel is 227, the switch tracking channels code, not an occupancy one.
        /// </summary>
        OccupancyChannel = SwitchTrackingChannels,
        OccupancyChannelByPole = PhotocellTrackingChannels,
        OccupancyChannelNumber = OccupancyBroadcastChannel,
        OccupancyEnableAfterSceneChange = TimeDelay,
        OccupancyGroupA = OccupancyBroadcasting,
        OccupancyGroupAChannels = OccupancyBroadcastChannel,
        OccupancyGroupADelayTime = TimeDelay,
        OccupancySensorEnable = OccupancyBroadcasting,
        OccupancySensorTrackingProperties = WallPodDimmingAdjustments,
        OccupancyTrackChannels = OccupancyTrackingChannels,
        OnOccupied = 449,
        OnOffPolicy = 450,
        OnOffTimerMode = 451,
        Override_CH = SwitchBroadcastChannel,
        PaperAirBroadcast = 453,
        PIR_ignore_after_off = 454,
        PIR_Standby_Percent = 455,
        PIR_standby_timer = 456,
        PIR_Timer_Refresh = 457,
        PoleAware_Master_Ctrl = 458,
        Policy = 459,
        RelayControlState = 460,
        RelayMode = 461,
        RelayOnOffMode = 462,
        Scene = 463,
        /// <summary>
        /// Microphonics, 121, is also named by SensorMicrophonicsMode and
        /// WS_OccupiedMotionSensitivity_SensitivityPercent.
        /// </summary>
        SceneApplyDelay = Microphonics,
        SceneCurtain = 465,
        SceneCurtainOffset = 466,
        SceneExpertDarkOver = 467,
        SceneExpertPresence = 468,
        SceneSelectorButton = SwitchBroadcasting,
        SceneSelectorSceneA = SwitchBroadcastChannel,
        SceneSelectorTrackChannelNumber = SwitchTrackingChannels,
        SceneSelectorTrackSceneChannels = SwitchTracking,
        SensorDaylightingLevel = DualZoneOffset,
        SensorMicrophonicsMode = Microphonics,
        SensorOccupancyTime = TimeDelay,
        /// <summary>
        /// SpecialModes, 212, is shared with WS_LIPOccCtrlMode_Enumerated.
        /// </summary>
        SensorOccupancyTrackingType = SpecialModes,
        /// <summary>
        /// Members above refer to this value, so changing 477 changes ChannelDimmingLevel,
        /// WallpodFullyRaised and WS_CurrentLightLevel_Percent with it.
        /// </summary>
        TimeClockFadeLevel = 477,
        TimeClockMode = WallPodDimmingAdjustments,
        TrackDaylightChannels = PhotocellTracking,
        /// <summary>
        /// TrackingEnable, TrackingOccupancyEnable, GroupTrackingEnable,
        /// SceneSelectorTrackSceneChannels and WS_EnableSwitchTracking_Boolean are all
        /// SwitchTracking, 226.
        /// </summary>
        TrackingEnable = SwitchTracking,
        TrackingOccupancyEnable = SwitchTracking,
        TrackingOccupancyEnableByPole = PhotocellTracking,
        TrackingSceneDataValue = OccupancyTracking,
        TrackingSceneSetDataValue = OccupancyTrackingChannels,
        TrackOccupancyChannels = OccupancyTracking,
        /// <summary>
        /// The name the OnRamp zone device converter gives the low end trim.
        /// </summary>
        Trim = LowEndTrim,
        VirtualPCPlusMaster = 487,
        WA2Mode_Enumerated = 488,
        WallpodBehavior = 489,
        WallPodButtonConfiguration = 490,
        WallpodFullyRaised = TimeClockFadeLevel,
        WallpodMode = 492,
        WS_BA1BroadcastHoldTime_Seconds_x10 = TimeDelay,
        WS_BA3ButtonAssignment_Enumerated = 494,
        WS_BroadcastAttribute_BM = 495,
        WS_BroadcastStandardFormat_Enumerated = 496,
        WS_ButtonAssignment_Enumerated = 497,
        WS_CurrentLightLevel_Percent = TimeClockFadeLevel,
        WS_EnableAttributeBroadcast_Boolean = OccupancyBroadcasting,
        WS_EnableNLightAll_Boolean = 500,
        WS_EnableSwitchBroadcast_Boolean = SwitchBroadcasting,
        WS_EnableSwitchTracking_Boolean = SwitchTracking,
        /// <summary>
        /// This is the occupancy tracking channels code, 144, not OccupancyTracking (143).
        /// </summary>
        WS_EnableTracking_Boolean = OccupancyTrackingChannels,
        WS_FadeToOffTime_Seconds_x10 = TimeDelay,
        WS_HoldOff_Seconds_x10 = 505,
        WS_IsOnOnly_Boolean = 506,
        WS_LightingLevelControl_Enumerated = WallPodDimmingAdjustments,
        WS_LightingSmoothing_Enumerated = 508,
        WS_LIPOccCtrlMode_Enumerated = SpecialModes,
        WS_OccCtrl_Enumerated = 510,
        WS_OccupancyBroadcastChannel_Enumerated = OccupancyBroadcastChannel,
        WS_OccupiedMotionSensitivity_SensitivityPercent = Microphonics,
        WS_RecvPacketForSwitchState_Boolean = 513,
        WS_SwitchBroadcastChannel_Enumerated = SwitchBroadcastChannel,
        WS_SwitchTrackingChannel_Enumerated = SwitchTrackingChannels,
        WS_TimerHoldTime_Seconds_x10 = 516,
        /// <summary>
        /// At 517, this is the highest own code in this block.
        /// </summary>
        WS_TrackingDisable_Boolean = 517,

        /// <summary>
        /// Names the photocell adjustments of the Redbox program use for the daylighting settings
        /// above: the auto set-point command, the bright set point in foot-candles and the light
        /// output in percent.
        /// </summary>
        AutoSetPointAdjust = AutoSetPoint,
        LightSetPoint_fc = SetPointBright,
        /// <summary>
        /// As this is the last member, a name added after it without a value would take 118 + 1 =
        /// 119, the MicrophoneEnabled code. Every new member therefore needs an explicit value.
        /// </summary>
        LightOutputSens_pct = MaxLightOutput,
    }
}
