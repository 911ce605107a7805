/*
 * Collects the enums for this mesh lighting code: status and opcode bytes, device setting
 * identifiers, model identifiers, per-model vendor command numbers and named bounds for numeric
 * settings. Several enums give a second name to an existing member. Such aliases share the value,
 * so a cast or Enum.Parse accepts either name, while ToString on that value may return either one.
 * Many members are numbered implicitly, so a member inserted mid-list renumbers every member after
 * it.
 */
namespace ZalviRen.WRC.Core
{
    /// <summary>
    /// Byte-backed status with no member for 0x02, so casting the byte 0x02 yields a value without
    /// a name.
    /// </summary>
    public enum AcknowledgementStatus : byte
    {
        Failure = 0x00,
        Acknowledged = 0x01,
        Complete = 0x03
    }

    /// <summary>
    /// Which application key a Config AppKey Add carries: the configuration key sits at app key
    /// index 0 and the control key at index 1.
    /// </summary>
    public enum ApplicationKeyType
    {
        Configuration = 0,
        Control = 1,
        controlAppKey = Control
    }

    /// <summary>
    /// Implicit numbering gives Active the value 1 and Limited the value 2.
    /// </summary>
    public enum JalrotraConfigGATTState
    {
        Inactive = 0x00,
        Active,
        Limited
	}

	/// <summary>
	/// Daylight and Light name the photocell broadcast, OccupiedUnoccupied the occupancy one and
	/// GroupOnOff the switch one.
	/// </summary>
	public enum BroadcastType
	{
		Occupancy = 0x00,
		Photocell,
		Switch,
		/// <summary>
		/// Default takes 3, the first value after Switch; the aliases below add names only, not
		/// values.
		/// </summary>
		Default,
		Daylight = Photocell,
		Light = Photocell,
		OccupiedUnoccupied = Occupancy,
		GroupOnOff = Switch
	}

	/// <summary>
	/// Numbered implicitly from 0 in list order, so UnoccupiedTimeout is 51. The aliases after it
	/// point back at earlier names and add no new values. Reordering or inserting a member above
	/// shifts each later number and every alias that refers to one.
	/// </summary>
	public enum DeviceProperty
	{
		DigitalHighEndTrim = 0x00,
		DigitalLowEndTrim,
		DimAfter,
		DimToLevel,
		MicrophonicsSensitivity,
		MicrophonicsTimeDelay,
		OffLevel,
		OnBy,
		PhotocellSetpoint,
		PhotocellTrackingMode,
		PIRSensitivity, 
		SwitchDimmingAdjustment,
		TurnOffAfter,
		TurnOnLevel,
		ZeroTenHighEndTrim,
		ZeroTenLowEndTrim,
		DaylightThresholdHigh,
		DaylightThresholdLow,
		ExerciseLightingOutputTimer,
		ExerciseLightingTimeCycle,
		HasMicrophone,
		HoldButtonTimeout,
		InputsOutputsRelationship,
		IsAllJunctionsEnabled,
		IsAmbientLightEnabled,
		IsDaylightEnabled,
		IsDetectionEnabled,
		IsImInUseBlinkBroadcastEnabled,
		IsTimerEnabled,
		IsUnoccupancyCheckEnabled,
		JoinOccupancyGroup,
		JoinVacancyGroup,
		LuxHighEnd,
		LuxInternal,
		LuxLowEnd,
		LuxMode,
		LuxRampDown,
		LuxRampUp,
		LuxSensorMode,
		OccupancyDaylightImpactHigh,
		OccupancyDaylightImpactLow,
		OccupancyOverrideDisable,
		OccupancyStandbyToUnoccupiedDelay,
		OccupancyTimeout,
		OccupancyUnoccupiedToStandbyDelay,
		RestorePreviousStateTimeout,
		SmoothRampTimer,
		TrackingHasMicrophone,
		TrackingJoinOccupancyGroup,
		TrackingJoinVacancyGroup,
		TrackingOff,
		UnoccupiedTimeout,
		/// <summary>
		/// Names the behavior code uses for the settings above.
		/// </summary>
		AmbientSetpoint = PhotocellSetpoint,
		ButtonInputAdaptation = SwitchDimmingAdjustment,
		HighEndTrim = DigitalHighEndTrim,
		IndividualOccpancyOffLevel = OffLevel,
		IndividualOccpancyOnLevel = TurnOnLevel,
		IndividualOccupancySense = OnBy,
		LowEndTrim = DigitalLowEndTrim,
		OccupancyDimmingLevel = DimToLevel,
		OccupancyPirSensitivity = PIRSensitivity,
		OccupancyTimeoutDuration = DimAfter,
		OccupancyTimeoutEnabled = TurnOffAfter,
		TrackingMode = PhotocellTrackingMode
	}

	/// <summary>
	/// Min and Max hold bounds rather than states. DigitalTrim, TrimLevel and ZeroTenTrim all give
	/// 0 to 100.
	/// </summary>
	public enum DigitalTrim
	{
		Min = 0,
		Max = 100
	}

	public enum DimmingAdjustment
	{
		BrightestLevel = 0x00,
		KeepDimLevel,
	}

	/// <summary>
	/// No member is 0, so default(GATTNamespaceDescriptor) and an unset field hold a value without
	/// a name.
	/// </summary>
	public enum GATTNamespaceDescriptor
	{
		First = 0x01,
		Second = 0x02,
		Third = 0x03,
		Fourth = 0x04,
		Fifth = 0x05
	}

	public enum GroupTypeId
	{
		Generic = 0x00,
		Sensors = 0x01,
		TimeScenes = 0x02,
		Lighting = 0x03
	}

	/// <summary>
	/// Disabled is 0 and so is also the default value; Low through Normal follow as 1 to 3.
	/// </summary>
	public enum MicrophonicsSensitivity
	{
		Disabled = 0,
		Low,
		Medium,
		Normal
	}

	/// <summary>
	/// Every member value is explicit. The groups from 0x0000 to 0x1311 fit in two bytes, while
	/// those from 0x3460000 need more than two and fit within four.
	/// </summary>
	public enum ModelId
	{
		ConfigurationServer             	= 0x0000,
		ConfigurationClient             	= 0x0001,
		HealthServer                    	= 0x0002,
		HealthClient                    	= 0x0003,

        GenericOnOffServer                  = 0x1000,
        GenericOnOffClient                  = 0x1001,
        GenericLevelServer                  = 0x1002,
        GenericLevelClient                  = 0x1003,
        GenericDefaultTransitionTimeServer  = 0x1004,
        GenericDefaultTransitionTimeClient  = 0x1005,
        GenericPowerOnOffServer             = 0x1006,
        GenericPowerOnOffSetupServer        = 0x1007,
        GenericPowerOnOffClient             = 0x1008,
        GenericPowerLevelServer             = 0x1009,
        GenericPowerLevelSetupServer        = 0x100A,
        GenericPowerLevelClient             = 0x100B,
        GenericBatteryServer                = 0x100C,
        GenericBatteryClient                = 0x100D,
        GenericLocationServer               = 0x100E,
        GenericLocationSetupServer          = 0x100F,
        GenericLocationClient               = 0x1010,
        GenericAdminPropertyServer          = 0x1011,
        GenericManufacturerPropertyServer   = 0x1012,
        GenericUserPropertyServer           = 0x1013,
        GenericClientPropertyServer         = 0x1014,
        GenericPropertyClient               = 0x1015,

		SensorServer                        = 0x1100,
		SensorSetupServer                   = 0x1101,
		SensorClient                        = 0x1102,

		TimeServer                          = 0x1200,
		TimeSetupServer                     = 0x1201,
		TimeClient                          = 0x1202,
		SceneServer                         = 0x1203,
		SceneSetupServer                    = 0x1204,
		SceneClient                         = 0x1205,
		SchedulerServer                     = 0x1206,
		SchedulerSetupServer                = 0x1207,
		SchedulerClient                     = 0x1208,

		LightLightnessServer                = 0x1300,
		LightLightnessSetupServer           = 0x1301,
		LightLightnessClient                = 0x1302,
		LightCTLServer                      = 0x1303,
		LightCTLSetupServer                 = 0x1304,
		LightCTLClient                      = 0x1305,
		LightCTLTemperatureServer           = 0x1306,
		LightHSLServer                      = 0x1307,
		LightHSLSetupServer                 = 0x1308,
		LightHSLClient                      = 0x1309,
		LightHSLHueServer                   = 0x130A,
		LightHSLSaturationServer            = 0x130B,
		LightxyLServer                      = 0x130C,
		LightxyLSetupServer                 = 0x130D,
		LightxyLClient                      = 0x130E,
		LightLCServer                      	= 0x130F,
		LightLCSetupServer                 	= 0x1310,
		LightLCClient                      	= 0x1311,

		JalrotraNode                          = 0x3460000,
		JalrotraConfigurator                  = 0x3460001,
		JalrotraRemoteProvisioner             = 0x3460002,
		JalrotraLC                            = 0x3460003,
		JalrotraOccupancy                     = 0x3460004,
		JalrotraMicrophone                    = 0x3460005,
		TrackingCommon                        = 0x3460006,
		/// <summary>
		/// Names by role: the output element tracks switches with its lightness server and
		/// sensors with its LC server, a switch publishes with its on/off and level clients.
		/// </summary>
		LC                                    = JalrotraLC,
		Microphone                            = JalrotraMicrophone,
		Occupancy                             = JalrotraOccupancy,
		Sensor                                = SensorServer,
		SensorSigServerModelId                = SensorServer,
		SwitchLevel                           = GenericLevelClient,
		SwitchOnOff                           = GenericOnOffClient,
		TrackingSensor                        = LightLCServer,
		TrackingSwitch                        = LightLightnessServer,
		/// <summary>
		/// Invalid and Unknown sit above every other member, so neither equals a listed model.
		/// </summary>
		Invalid                             = 0xFFFFFF0,
		Unknown                      		= 0xFFFFFFF
	}

	public enum PIRSensitivity
	{
		/// <summary>
		/// Unsupported is -1, so the real levels start at 0; default(PIRSensitivity) is therefore
		/// Low, not Unsupported.
		/// </summary>
		Unsupported = -1,
		Low,
		Medium,
		High
	}

	/// <summary>
	/// Each nested enum numbers its model's commands from Nack = 0 and Ack = 1 in list order, so a
	/// member's position sets its number.
	/// </summary>
	public static class VendorModelCommandEnums
	{
		public enum JalrotraConfigurator
		{
			Nack = 0,
			Ack,
			NetworkSummaryGet,
			NetworkSummaryData,
			NodeGetByIndex,
			NodeAdd,
			NodeData,
			NodeDelete,
			GetAddressBlock,
			GetAddressBlockData,
			ControlPincodeDataGet,
			ControlPincodeDataSet,
			ControlPincodeData,
			ConfiguratorFlagsSet,
            ConfiguratorFlagsSetUnacknowledged,
            ConfiguratorFlagsStatus,
            SetNextAvailableAddress,
            /// <summary>
            /// SetNextAvailableAddress is 16. RequestProxyToken is pinned at 18, which leaves 17
            /// without a name, and the members after it continue at 19, 20 and 21.
            /// </summary>
            RequestProxyToken = 18,
            RelinquishProxyToken,
			TriggerKeyRefresh,
			DeprovisionNetwork,
			/// <summary>
			/// Aliases for 13 and 14, the acknowledged and unacknowledged flag set commands.
			/// </summary>
			ConfiguratorFlagsSetAck = ConfiguratorFlagsSet,
			ConfiguratorFlagsSetUnAck = ConfiguratorFlagsSetUnacknowledged
		}

		/// <summary>
		/// Runs from 0 to 22, with get, set and data in groups of three for each of seven settings
		/// after Nack and Ack.
		/// </summary>
		public enum JalrotraLC
		{
			Nack = 0,
			Ack,
			ManualDimmingAdjustmentsGet,
			ManualDimmingAdjustmentsSet,
			ManualDimmingAdjustmentsData,
			DaylightHarvestingModeGet,
			DaylightHarvestingModeSet,
			DaylightHarvestingModeData,
			OccupancyTrackingModeGet,
			OccupancyTrackingModeSet,
			OccupancyTrackingModeData,
			OccupiedBrightLevelGet,
			OccupiedBrightLevelSet,
			OccupiedBrightLevelData,
			HighEndTrimGet,
			HighEndTrimSet,
			HighEndTrimData,
			LowEndTrimGet,
			LowEndTrimSet,
			LowEndTrimData,
			DaylightHarvestingSetpointGet,
			DaylightHarvestingSetpointSet,
			DaylightHarvestingSetpointData
		}

		public enum JalrotraMicrophone
		{
			Nack = 0,
			Ack,
			MicrophoneSentivityGet,
			MicrophoneSentivitySet,
			MicrophoneSentivityData,
			MicrophoneTimeDelayGet,
			MicrophoneTimeDelaySet,
			MicrophoneTimeDelayData,
		}

		/// <summary>
		/// Numbered 0 to 25 without gaps. The members at 5 and 6, and the firmware and device flag
		/// pairs at 16 to 19, have no set command, unlike the get, set and data triples around
		/// them.
		/// </summary>
		public enum JalrotraNode
		{
			Nack = 0,
			Ack,
			RegistrationConfirmationGet,
			RegistrationConfirmationSet,
			RegistrationConfirmationData,
			RestoreFactoryDefaultsToLigthingConfiguration,
			Curtsy,
			TestModeGet,
			TestModeSet,
			TestModeData,
			SiteLabelGet,
			SiteLabelSet,
			SiteLabelData,
			JalrotraConfigGATTModeGet,
			JalrotraConfigGATTModeSet,
			JalrotraConfigGATTModeData,
			FirmwareInformationGet,
			FirmareInformationData,
			DeviceFlagsGet,
			DeviceFlagsData,
			PincodeGet,
			PincodeSet,
			PincodeData,
			SiteIdentifierGet,
			SiteIdentifierSet,
			SiteIdentifierData
		}

		public enum JalrotraOccupancy
		{
			Nack = 0,
			Ack,
			PIRSensitivityGet,
			PIRSensitivitySet,
			PIRSensitivityData
		}

		public enum JalrotraRemoteProvisioner
		{
			Nack = 0,
			Ack,
			JalrotraPIVAdvertControl,
			ScanForDevicesControl,
			ResetRemoteDiscoveryState
		}
	}

	/// <summary>
	/// Byte-backed, with the three values 0x00 to 0x02; a byte cast from any other number has no
	/// name.
	/// </summary>
	public enum PduType : byte
    {
        Network             = 0x00,
        Mesh                = 0x01,
        Proxy               = 0x02
    }

	/// <summary>
	/// Photoeye is another name for ADC at 1, and Inhibit at 0 is the default.
	/// </summary>
	public enum PhotocellTrackingMode
	{
		Inhibit = 0,
		ADC,
		Group,
		Photoeye = ADC
	}

	/// <summary>
	/// Byte-backed opcodes 0x00 to 0x03. RemoveAddressesFromFilter aliases 0x02 rather than adding
	/// an opcode.
	/// </summary>
	public enum ProxyConfigurationOpcode : byte
    {
        SetFilterType                   = 0x00,
        AddAddressesToFilter            = 0x01,
        RemoveAddressesToFilter         = 0x02,
        FilterStatus                    = 0x03,
        RemoveAddressesFromFilter       = RemoveAddressesToFilter
    }

	/// <summary>
	/// NotConfirmed at 0 is the default value, so an unset field reads as not confirmed.
	/// </summary>
	public enum RegistrationConfirmedState
	{
		NotConfirmed = 0x00,
		Confirmed
	}

	public enum Setpoint
	{
		Min = 0,
		Max = 2000
	}

	/// <summary>
	/// TestMode and TestModeState both put the off state at 0 and the on state at 1. Casting one to
	/// the other maps Disabled to NormalMode and Enabled to TestMode.
	/// </summary>
	public enum TestMode
	{
		Disabled = 0x00,
		Enabled
	}

	public enum TestModeState
	{
		NormalMode = 0x00,
		TestMode
	}

	/// <summary>
	/// Never is 0 and lies below Min, so a Min to Max check on its own excludes it; MinDim at 30
	/// sits inside that span.
	/// </summary>
	public enum TimeDelay
	{
		Never = 0,
		Min = 15, 
		MinDim = 30,
		Max = 1800
	}

	/// <summary>
	/// ManualOn at 0 is the default; AutoOn is 1.
	/// </summary>
	public enum TurnOnMode
	{
		ManualOn = 0x00,
		AutoOn
	}

	public enum TrackingState
	{
		Disabled = 0x00,
		Enabled
	}

	public enum TrimLevel
	{
		Min = 0,
		Max = 100
	}

	public enum ZeroTenTrim
	{
		Min = 0,
		Max = 100
	}
}
