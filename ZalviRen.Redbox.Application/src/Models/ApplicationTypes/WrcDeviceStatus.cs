using System;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes {
	/// <summary>
	/// Flags representing the status of WRCs within a group.
	/// </summary>
	[Flags]
	public enum WrcDeviceStatus {
		/// <summary>
		///		No devices had errors (and when combined with others is ignored).
		/// </summary>
		NoErrors = 0,
		/// <summary>
		///		A delete attempt for a device failed.
		/// </summary>
		FailedDeleteAttempt = 1,
		/// <summary>
		///		A device failed to respond to a request.
		/// </summary>
		FailedToRespond = 2
	}
}
