namespace ZalviRen.Redbox.Application.Models {
	/// <summary>
	/// The type of WRC firmware.
	/// </summary>
	public enum WrcFirmwareType : byte {
		/// <summary>
		///		The WRC application firmware.
		/// </summary>
		Application = 1,

		/// <summary>
		///		The WRC Bluetooth core.
		/// </summary>
		BleStack,
		SoftDevice = BleStack
	}
}
