namespace ZalviRen.Redbox.Application.Models.ViewModels {
	/// <summary>
	/// The result of a WRC group firmware update operation.
	/// </summary>
	public enum FirmwareUpdateVerificationState {

		/// <summary>
		/// The WRC updated firmware has not been updated or verified.
		/// </summary>
		Pending,

		/// <summary>
		/// The WRC could not be verified as able to receive firmware.
		/// </summary>
		Failure,

		/// <summary>
		/// The WRC could be verified running a stable application.
		/// </summary>
		Stable,

		/// <summary>
		/// The WRC could not be verified (wireless, timeout);
		/// </summary>
		Timeout,

		/// <summary>
		/// The name another version uses for Pending.
		/// </summary>
		NotStarted = Pending
	}
}
