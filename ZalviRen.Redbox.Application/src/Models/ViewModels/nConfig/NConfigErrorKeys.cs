namespace ZalviRen.Redbox.Application.Models.ViewModels.nConfig {
	/// <summary>
	/// The keys of configuration errors during initialization of a new nLight zone.
	/// </summary>
	public enum NConfigErrorKeys {
		/// <summary>
		/// No errors
		/// </summary>
		NoErrors = 0,

		/// <summary>
		/// Failed to read device settings from nLight zone.
		/// </summary>
		ReadDeviceSettingsFailed = 1,
		
		/// <summary>
		/// Failed to write wallpod settings to nLight zone.
		/// </summary>
		WriteWallPodSettingsFailed = 2,
		
		/// <summary>
		/// Failed to write device settings to nLight zone.
		/// </summary>
		WriteDeviceSettingsFailed = 3,
		
		/// <summary>
		/// Failed to confirm device settings on nLight zone.
		/// </summary>
		ConfirmDeviceSettingsFailed = 4,
		
		/// <summary>
		/// Failed to connect to the device
		/// </summary>
		FailedToConnect,

		/// <summary>
		/// Device discovery failed
		/// </summary>
		FailedToDiscoverDevices,

		/// <summary>
		/// Device info retrieval failed
		/// </summary>
		FailedToRetrieveDeviceInfo,

		/// <summary>
		/// Device reset failed
		/// </summary>
		FailedToResetDevice
	}
}
