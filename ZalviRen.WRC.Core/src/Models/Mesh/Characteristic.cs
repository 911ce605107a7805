/*
 * Maps characteristic names to integer identifiers. UTF8String and Enum sit at -2 and -1, below
 * every numbered member, so neither can collide with one.
 */
namespace ZalviRen.WRC.Core.Models.Mesh
{
	public enum Characteristic
	{
		UTF8String = -2,
		Enum = -1,
		AverageCurrent = 0x2AE0,
		AverageVoltage = 0x2AE1,
		Boolean = 0x2AE2,
		ChromaticDistanceFromPlanckian = 0x2AE3,
		/// <summary>
		/// Members are not in value order: ChromaticityCoordinate holds 0x2B1C, the highest value,
		/// yet comes before ChromaticityCoordinates at 0x2AE4.
		/// </summary>
		ChromaticityCoordinate = 0x2B1C,
		ChromaticityCoordinates = 0x2AE4,
		ChromaticityInCCTAndDuvValues = 0x2AE5,
		ChromaticityTolerance = 0x2AE6,
		CIE133_1995ColorRenderingIndex = 0x2AE7,
		Coefficient = 0x2AE8,
		CorrelatedColorTemperature = 0x2AE9,
		Count16 = 0x2AEA,
		Count24 = 0x2AEB,
		CountryCode = 0x2AEC,
		DateUTC = 0x2AED,
		ElectricCurrent = 0x2AEE,
		ElectricCurrentRange = 0x2AEF,
		ElectricCurrentSpecification = 0x2AF0,
		ElectricCurrentStatistics = 0x2AF1,
		Energy = 0x2AF2,
		EnergyInAPeriodOfDay = 0x2AF3,
		EventStatistics = 0x2AF4,
		FixedString16 = 0x2AF5,
		FixedString24 = 0x2AF6,
		FixedString36 = 0x2AF7,
		FixedString8 = 0x2AF8,
		GenericLevel = 0x2AF9,
		GlobalTradeItemNumber = 0x2AFA,
		Illuminance = 0x2AFB,
		LuminousEfficacy = 0x2AFC,
		LuminousEnergy = 0x2AFD,
		LuminousExposure = 0x2AFE,
		LuminousFlux = 0x2AFF,
		LuminousFluxRange = 0x2B00,
		LuminousIntensity = 0x2B01,
		MassFlow = 0x2B02,
		/// <summary>
		/// The four mesh provisioning and proxy data members, 0x2ADB to 0x2ADE, hold the lowest
		/// positive values.
		/// </summary>
		MeshProvisioningDataIn = 0x2ADB,
		MeshProvisioningDataOut = 0x2ADC,
		MeshProxyDataIn = 0x2ADD,
		MeshProxyDataOut = 0x2ADE,
		PerceivedLightness = 0x2B03,
		Percentage8 = 0x2B04,
		Power = 0x2B05,
		PowerSpecification = 0x2B06,
		RelativeRuntimeInACurrentRange = 0x2B07,
		RelativeRuntimeInAGenericLevelRange = 0x2B08,
		RelativeValueInAPeriodofDay = 0x2B0B,
		RelativeValueInATemperatureRange = 0x2B0C,
		/// <summary>
		/// This member (0x2B09) and the next one (0x2B0A) come after 0x2B0B and 0x2B0C. Each value
		/// is explicit, so its position has no effect on it.
		/// </summary>
		RelativeValueInAVoltageRange = 0x2B09,
		RelativeValueInAnIlluminanceRange = 0x2B0A,
		Temperature8 = 0x2B0D,
		Temperature8InAPeriodOfDay = 0x2B0E,
		Temperature8Statistics = 0x2B0F,
		TemperatureRange = 0x2B10,
		TemperatureStatistics = 0x2B11,
		TimeDecihour8 = 0x2B12,
		TimeExponential8 = 0x2B13,
		TimeHour24 = 0x2B14,
		TimeMillisecond24 = 0x2B15,
		TimeSecond16 = 0x2B16,
		TimeSecond8 = 0x2B17,
		Voltage = 0x2B18,
		VoltageSpecification = 0x2B19,
		VoltageStatistics = 0x2B1A,
		VolumeFlow = 0x2B1B
	}
}
