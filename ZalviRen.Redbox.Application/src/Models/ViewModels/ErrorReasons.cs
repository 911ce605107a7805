using System;

namespace ZalviRen.Redbox.Application.Models.ViewModels {
	/// <summary>
	/// The list of possible reasons for failures.
	/// </summary>
	[Flags]
	public enum ErrorReasons {

		/// <summary>
		/// None of the problems exist
		/// </summary>
		None = 0,

		/// <summary>
		/// Device is not part of the system.
		/// </summary>
		NotCommissioned = 1,

		/// <summary>
		/// Device firmware is not compatible with the group.
		/// </summary>
		IncompatibleFirmware = 2,

		/// <summary>
		/// Devices are attempting to communicate over different RF channels.
		/// </summary>
		RfChannelMismatch = 4,

		/// <summary>
		/// Device cannot be contacted.
		/// </summary>
		CannotContactDevice = 8,

		/// <summary>
		/// Device cannot read its required information.
		/// </summary>
		MalformedMetadata = 16,

		/// <summary>
		/// Group edge device cannot be contacted.
		/// </summary>
		CannotContactEdgeDevice = 32,

		/// <summary>
		/// Target RF channel is devoid of online edge devices.
		/// </summary>
		VertexOffline = 64,

		/// <summary>
		/// There is an unexpected error.
		/// </summary>
		Unexpected = 128
	}
}
