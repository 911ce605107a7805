namespace ZalviRen.Redbox.Application.Models.ApplicationTypes {
	/// <summary>
	/// What kind of battery device this is for reporting telemetry data.
	/// </summary>
	public enum BatteryDeviceType {
		/// <summary>
		/// A switch device
		/// </summary>
		Switch,
		/// <summary>
		/// A sensor device
		/// </summary>
		Sensor,
		/// <summary>
		/// Names another version uses: Lss for the switch, Bss for the sensor.
		/// </summary>
		Lss = Switch,
		Bss = Sensor
	}
}
