namespace ZalviRen.Redbox.Application.Models.ViewModels.nConfig {
	/// <summary>
	/// The keys of configuration progress during commissioning an nLight zone.
	/// </summary>
	public enum NConfigProgressKeys {
		/// <summary>
		/// Read device settings from nLight zone.
		/// </summary>
		ReadDeviceSettings = 0,

		/// <summary>
		/// Write wallpod settings to nLight zone.
		/// </summary>
		WriteWallPodSettings = 1,

		/// <summary>
		/// Write device settings to nLight zone.
		/// </summary>
		WriteDeviceSettings = 2,

		/// <summary>
		/// Confirm device settings on nLight zone.
		/// </summary>
		ConfirmDeviceSettings = 3,

		/// <summary>
		/// Processes done after finishing the configuration.
		/// Exit driver mode and resetn nLight zone.
		/// </summary>
		DeviceProcessing = 4
	}
}
