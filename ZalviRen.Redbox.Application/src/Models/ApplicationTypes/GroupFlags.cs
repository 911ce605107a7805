using System;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes {
	/// <summary>
	/// State flags for <see cref="Group"/> behavior.
	/// </summary>
	[Flags]
	public enum GroupFlags {

		/// <summary>
		/// Does the <see cref="Group"/> have group member(s) with firmware update
		/// failure(s).
		/// </summary>
		HasFailedFirmwareUpdate = 1,

		/// <summary>
		/// Does the <see cref="Group"/> have group member(s) that did not
		/// respond to firmware updates.
		/// </summary>
		HasFirmwareUpdateTimedOut = 2,

		/// <summary>
		/// Does the <see cref="Group"/> have group member(s) that are listed on
		/// a RF channel different from its edge device.
		/// </summary>
		HasRadioMismatch = 4,

		/// <summary>
		/// Does the <see cref="Group"/> have group member(s) that are not fully
		/// networked based on metadata and/or current group membership.
		/// </summary>
		IsNotFullyNetworked = 8,

		/// <summary>
		/// Does the <see cref="Group"/> have group member(s) that have default
		/// DDFL or AES 128bit encryption key(s).
		/// </summary>
		HasDefaultedBleKeys = 16,

		/// <summary>
		/// Does the <see cref="Group"/> have group member(s) that have a defaulted
		/// AES RF encryption key.
		/// </summary>
		HasDefaultedAesKey = 32,

		/// <summary>
		/// Does the <see cref="Group"/> have group member(s) that require an extended
		/// timeout period during firmware updates.
		/// </summary>
		RequiresExtendedOtaWatchdog = 536870912,

		/// <summary>
		/// Is the <see cref="Group"/> being monitored by the user.
		/// </summary>
		HasUserDefinedGroupMonitor = 1073741824
	}
}
