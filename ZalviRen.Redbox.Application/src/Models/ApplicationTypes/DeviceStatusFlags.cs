using System;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes {
	/// <summary>
	///		Flags indicating the status of a single device.
	/// </summary>
	[Flags]
	public enum DeviceStatusFlags {
		/// <summary>
		/// The device is networked with others.
		/// </summary>
		IsNetworked = 1,

		/// <summary>
		/// The device has an external sensor that is online.
		/// </summary>
		IsExternalSensorOnline = 2,
	}
}
