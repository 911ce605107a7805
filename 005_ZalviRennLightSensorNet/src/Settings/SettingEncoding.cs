namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Numbers match SettingType. Suffixed variants take consecutive codes, and SettingType names
    /// only the first one.
    /// </summary>
    public enum SettingEncoding : int
    {
        ActiveScreenBrightness = 1,
        AdcPhotocellOnOff = 2,

        AdrLevelHigh = 3,
        AdrLevelLow = 4,
        AdrLevelMedium = 5,

        /// <summary>
        /// For example, AdrSheddingLow_Granular (6) equals SettingType.AdrSheddingLow, while
        /// _Limited (7) has no SettingType member.
        /// </summary>
        AdrSheddingLow_Granular = 6,
        AdrSheddingLow_Limited = 7,
        AdrSheddingMax_Granular = 8,
        AdrSheddingMax_Limited = 9,
        AdrSheddingMedium_Granular = 10,
        AdrSheddingMedium_Limited = 11,
        AdrTracking = 12,

        AduraInputAction = 13,
        AutoSetPoint = 14,
        BlinkWarning = 15,
        ButtonAction = 16,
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
        CustomColor1 = 29,
        CustomColor2 = 30,
        CustomColor3 = 31,
        CustomColor4 = 32,
        CustomColor5 = 33,
        CustomColor6 = 34,
        CustomColor7 = 35,
        CustomColor8 = 36,

        /// <summary>
        /// From here each suffixed group keeps its numbers in order, so casting an encoding to
        /// SettingType gives a name only for the lowest code of the group.
        /// </summary>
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
        /// <summary>
        /// 59 (Original) has no SettingType member; SettingType.GfxScreenOrder is 58.
        /// </summary>
        GfxScreenOrder_NoPresets = 58,
        GfxScreenOrder_Original = 59,
        GlobalOccBroadcast = 60,
        GlobalOccTracking = 61,
        GlobalPCellBroadcast = 62,
        GlobalPCellTracking = 63,
        GlobalSwBroadcast = 64,
        GlobalSwTracking = 65,
        HighEndAduraTrim = 66,
        HighEndInputTrim = 67,
        /// <summary>
        /// Codes 69 to 71 are variants that share SettingType.HighEndTrim (68) and have no names of
        /// their own there.
        /// </summary>
        HighEndTrim_Digital = 68,
        HighEndTrim_LowVoltage = 69,
        HighEndTrim_Pcd = 70,
        HighEndTrim_Pcd_277 = 71,

        HundredHourBurnIn_NonPhotocell = 72,
        HundredHourBurnIn_Photocell = 73,

        IdleScreenBrightness = 74,
        IdleTimeUntilDim_Adura = 75,
        IdleTimeUntilDim_AduraVersion2 = 76,
        IdleTimeUntilDim_nLight = 77,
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
        /// <summary>
        /// Codes 112 to 114 are variants of SettingType.LowEndTrim (111).
        /// </summary>
        LowEndTrim_Digital = 111,
        LowEndTrim_LowVoltage = 112,
        LowEndTrim_Pcd = 113,
        LowEndTrim_Pcd_277 = 114,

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
        /// <summary>
        /// SettingType names only 134 and 136, so 135 and 137 are unnamed after a cast.
        /// </summary>
        NioInput_Keyswitch = 134,
        NioInput_Original = 135,
        NioRlxInput_Extended = 136,
        NioRlxInput_Original = 137,
        OccPolarity = 138,
        OccSlowRamp = 139,
        OccupancyBroadcastChannel = 140,
        OccupancyBroadcasting = 141,
        OccupancyPirSensitivity = 142,
        OccupancyTracking = 143,
        OccupancyTrackingChannels = 144,
        OccupiedBrightLevel_Granular = 145,
        OccupiedBrightLevel_NioLed = 146,
        OccupiedBrightLevel_Original = 147,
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
        PhotocellTransitionOff_Adura = 169,
        PhotocellTransitionOff_AduraVersion2 = 170,
        PhotocellTransitionOff_nLight = 171,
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
        SemiAutoGracePeriod_Adura = 196,
        SemiAutoGracePeriod_AduraVersion2 = 197,
        SemiAutoGracePeriod_nLight = 198,
        SensorLed = 199,
        SensorTimeout = 200,
        SetPointBright_Original = 201,
        /// <summary>
        /// SettingType.SetPointBright and SetPointDim use the _Original codes (201 and 203).
        /// </summary>
        SetPointBright_Version2 = 202,
        SetPointDim_Original = 203,
        SetPointDim_Version2 = 204,
        SetPointOnesDigit = 205,
        /// <summary>
        /// SettingType.SetPointTensDigit is 206, which matches _Extended and not _Original (207).
        /// </summary>
        SetPointTensDigit_Extended = 206,
        SetPointTensDigit_Original = 207,
        SetupScreenTimeout = 208,
        SetupScreenTimeoutUTS = 209,
        SlowRampRate_Original = 210,
        SlowRampRate_Version2 = 211,
        SpecialModes_Adura = 212,
        SpecialModes_nLight = 213,
        SpecialModes_nLightAir = 214,
        SpecialSwitchTrackingMode = 215,
        SpeedPercent = 216,
        SpeedSwTracking = 217,
        SpeedSwitchTrackingChannels = 218,
        StartToHigh = 219,
        SunlightDiscountFactor_Adura = 220,
        SunlightDiscountFactor_nLight = 221,
        SweepExitTime = 222,
        SweepGracePeriod = 223,
        SwitchBroadcastChannel = 224,
        SwitchBroadcasting = 225,
        SwitchTracking = 226,
        SwitchTrackingChannels = 227,
        SystemInputMode = 228,
        TempFaultProtection = 229,
        TimeDelay_Adura = 230,
        TimeDelay_AduraVersion2 = 231,
        TimeDelay_nLight = 232,
        TimedOverrideDelay = 233,
        UnlimitedPhotocellDimming = 234,
        UnoccupiedDimLevel_Granular = 235,
        UnoccupiedDimLevel_NioLed = 236,
        UnoccupiedDimLevel_Original = 237,
        WallPodDimmingAdjustments = 238,
        WallPodVisible = 239,

        // Remote output control
        GlobalOutputFeedback = 1001,
        /// <summary>
        /// Global remote settings start at 1001; they carry the same numbers as in SettingType.
        /// </summary>
        GlobalSwitchTracking = 1002,
        GlobalPhotocellTracking = 1003,
        GlobalOccupancyTracking = 1004,
        GlobalSwitchBroadcasting = 1005,
        GlobalPhotocellBroadcasting = 1006,
        GlobalOccupancyBroadcasting = 1007,
        GlobalOccupancyBroadcastChannel = 1008,
        GlobalPhotocellBroadcastChannel = 1009,
        GlobalSwitchBroadcastChannel = 1010,
        GlobalTrackingChannels = 1011,

        // Scene settings
        SetPoint_Original = 2001,
        /// <summary>
        /// SettingType has only SetPoint (2001) and SwitchContactType (2005). Codes 2002 to 2004
        /// have no SettingType name.
        /// </summary>
        SetPoint_Extended = 2002,

        ButtonAction_WithDisable = 2003,

        ButtonAction_WithBroadcastAnalogInput = 2004,

        SwitchContactType = 2005

    };
}
