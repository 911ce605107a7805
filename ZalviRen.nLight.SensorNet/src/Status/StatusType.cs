/*
 * Declares two sets of status numbers that do not overlap: StatusType uses 1 through 166 and
 * VirtualStatusType uses 1000 through 1002. Many StatusType members are aliases that reuse another
 * member's value, so one number can carry up to three names. A new member needs a number no other
 * member holds, unless an alias is intended.
 */
namespace ZalviRen.nLight.SensorNet.Status
{
    /// <summary>
    /// None of these three names appears in StatusType, and none of their values falls in
    /// StatusType's range, so an int holding a value of either kind can be told apart by range
    /// alone.
    /// </summary>
    public enum VirtualStatusType
    {
        //Virtual values
        Occupancy = 1000,
        PhotocellInhibit = 1001,
        TransitionTime = 1002
    }

    /// <summary>
    /// Status types, alphabetical order 
    /// </summary>
    public enum StatusType
    {
        /// <summary>
        /// No member takes 0, so default(StatusType), for example an unset field, is an unnamed
        /// value whose ToString gives "0".
        /// </summary>
        AccumulatedHours = 1,
        ActualVoltageOutput = 2,
        ActualVoltageOutputPcd = 3,
        Address = 4,
        AirCoverRoomID = 5,
        ArtificialContribution = 6,
        BLEErrorCount = 7,
        BLEMasterAuthenticated = 8,
        BLEMasterConnected = 9,
        BLEPacketACK = 10,
        BLEPacketNACK = 11,
        BatteryRemainingLevel = 12,
        BridgeBroadcastPacketPending = 13,
        BridgeNotDiscoveredYet = 14,
        BridgeOutboundPacketPending = 15,
        BridgeStatusPending = 16,
        BroadcastBusy = 17,
        BroadcastingLouver = 18,
        BroadcastingOccupancy = 19,
        BroadcastingOccupancyNoTimer = 20,
        BroadcastingOnOffPhotocell = 21,
        BroadcastingPhotocell = 22,
        BroadcastingSwitch = 23,
        ButtonPress = 24,
        CalPulse120 = 25,
        ColorNumberPercent = 26,
        ColorNumberSwitchTracking = 27,
        ColorTemperaturePercent = 28,
        ColorTemperatureSwitchTracking = 29,
        CompensatedOutputLevel = 30,
        ContrastExert = 31,
        ContrastExertLevel = 32,
        ContrastLevel = 33,
        CurrentError = 34,
        DaughterCount = 35,
        DeviceCount = 36,
        DimmingChange = 37,
        DimmingInput = 38,
        DimmingOutput = 39,
        DiscoveryInProgress = 40,
        DiscoveryState = 41,
        DualDimLevel = 42,
        ExertingSwitchOff = 43,
        ExertingSwitchOn = 44,
        FailedPackets = 45,
        FollowDimLevel = 46,
        FollowDimLevelActive = 47,
        FootCandleSetpoint = 48,
        Fpc_serial_number = 49,
        GlobalBroadcastPacketPending = 50,
        GoToDim = 51,
        GrayscaleSpeedPercent = 52,
        GrayscaleSpeedSwitchTracking = 53,
        HasDimming = 54,
        HomeDepotIdNumber = 55,
        HomeDepotSensedPower = 56,
        HomeDepotState = 57,
        /// <summary>
        /// These three add no numbers: 55, 56 and 57 each get a second name, and HopLayer continues
        /// the sequence at 58.
        /// </summary>
        DrataViaIdNumber = HomeDepotIdNumber,
        DrataViaSensedPower = HomeDepotSensedPower,
        DrataViaState = HomeDepotState,
        HopLayer = 58,        
        Inhibit_count = 59,
        InputVoltageError = 60,
        IntraGroupRepeater = 61,
        LedBlinks = 62,
        LedcodeActualLevel = 63,
        LedcodeCommErrors = 64,
        LedcodeDimCurve = 65,
        LedcodeDriverVersionMajor = 66,
        LedcodeDriverVersionMinor = 67,
        LedcodeFadeTime = 68,
        LedcodeFastFadeTime = 69,
        LedcodeFoldbackScale = 70,
        LedcodeFullLedCurrent = 71,
        LedcodeInternalTemperature = 72,
        LedcodeMinimumLevel = 73,
        LedcodeOemID = 74,
        LedcodeOpenError = 75,
        LedcodeOutputPowerIndication = 76,
        LedcodeOutputSetPointPercent = 77,
        LedcodePowerOnLevel = 78,
        LedcodeProductID = 79,
        LedcodeReadFlags = 80,
        LedcodeResponseError = 81,
        LedcodeSetPoint = 82,
        LedcodeShortError = 83,
        LedcodeSystemFailureLevel = 84,
        LedcodeWriteFlags = 85,
        LouverBroadcastChannel = 86,
        LouverCommandClose = 87,
        LouverCommandOpen = 88,
        LouverCommandSwitch = 89,
        LouverFullyClosed = 90,
        LouverFullyOpen = 91,
        LouverPosition = 92,
        LouverTrackingChannels = 93,
        MaxPirReading = 94,
        MeasuredLight = 95,
        MetadataPending = 96,
        MicPresent = 97,
        MicPresentNoTimer = 98,
        Microphone = 99,
        MicrophoneNoTimer = 100,
        ModifiedLightLevel = 101,
        NA = 102,
        OccDaylightSensorOnlineState = 103,
        OccSensorOnlineState = 104,
        OccupancyBroadcastChannel = 105,
        OccupancyBroadcastChannelNoTimer = 106,
        OccupancyTrackingChannels = 107,
        OccupancyTrackingChannelsNoTimer = 108,
        OutboundPacketPending = 109,
        PacketBusy = 110,
        PhaseCutError = 111,
        PhotocellBroadcastChannel = 112,
        PhotocellInhibitTimer = 113,
        PhotocellNonInhibitTimer = 114,
        PhotocellTrackingChannels = 115,
        Pir = 116,
        PirNoTimer = 117,
        ProfileActive = 118,
        PsenseADCbits = 119,
        RelayJumper1_2 = 120,
        RelayJumper2_3 = 121,
        RelayJumper3_4 = 122,
        RelayJumper4_5 = 123,
        RelayJumper5_6 = 124,
        RelayJumper6_7 = 125,
        RelayJumper7_8 = 126,
        RelayPresent = 127,
        RelayState = 128,
        RelayThrow = 129,
        Repeater = 130,
        Retries = 131,
        RgbID = 132,
        SN = 133,
        SceneActive = 134,
        SceneExpirationTime = 135,
        SceneState = 136,        
        SelfTestOK = 137,
        SendIdNumber = 138,
        SensedPower = 139,
        SensedPowerRational = 140,
        StateReason = 141,
        StatusPacketPending = 142,
        SunlightContribution = 143,
        SwitchBroadcastChannel = 144,
        SwitchOff = 145,
        SwitchOn = 146,
        SwitchTrackingChannels = 147,
        Temperature = 148,
        TemperatureError = 149,
        TimeDelay = 150,
        TimeDelayChanged = 151,
        TrackedTimeDelay = 152,
        TrueDimLevel = 153,
        UsurpControl = 154,
        Voltage = 155,
        VoltageIs277 = 156,
        VoltageSenseDataBits = 157,        
        VoltageTooLow = 158,
        WifiRssi = 159,
        /// <summary>
        /// From here the names no longer follow alphabetical order; each member takes the next
        /// number after 159, so no earlier value moves.
        /// </summary>
        LastPacketStatus = 160,
        UsurpIsBusy = 161,
        BluetoothSignalRssi = 162,
        ActivateCommissioningMode = 163,
        DimLevel = 164,
        /// <summary>
        /// DimmingPole adds no number of its own: it is 39, the value of DimmingOutput.
        /// </summary>
        DimmingPole = DimmingOutput,
        /// <summary>
        /// Float is 166, and no member of StatusType uses 165.
        /// </summary>
        Float = 166,
        /// <summary>
        /// OnOff and SwitchState both equal RelayState, 128. With three names on one value,
        /// Enum.GetName or ToString for 128 may return any of them, since .NET does not say which
        /// name it picks.
        /// </summary>
        OnOff = RelayState,
        SwitchState = RelayState,

        /// <summary>
        /// Names other versions use for the values above (the controls jobs read a pole's level as
        /// DimmingPole and its on/off state as OnOff or SwitchState).
        /// </summary>
        IsDiscovering = DiscoveryInProgress,
        HasPassedSelfTest = SelfTestOK,
        /// <summary>
        /// These resolve to earlier numbers: IsBluetoothClientConnected is 9,
        /// IsBluetoothClientAuthenticated is 8 and LastRequestAck is 10, the values of the BLE
        /// members.
        /// </summary>
        IsBluetoothClientConnected = BLEMasterConnected,
        IsBluetoothClientAuthenticated = BLEMasterAuthenticated,
        LastRequestAck = BLEPacketACK,
        /// <summary>
        /// Together with DimmingPole, this gives 39 three names: DimmingOutput, DimmingPole and
        /// OutputDimmingLevel.
        /// </summary>
        OutputDimmingLevel = DimmingOutput,
        /// <summary>
        /// LightLevel here is 95, the value of MeasuredLight, while StatusIdentifier.LightLevel is
        /// 0x07, so the same name in the two enums does not mean the same number.
        /// </summary>
        LightLevel = MeasuredLight,
    }
}
