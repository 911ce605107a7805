namespace ZalviRen.Redbox.Application.Models.WebApiTypes {

	/// <summary>
	/// Tasks a technician (or not) is able to perform within the application.
	/// </summary>
	public enum UserActionType {

		/// <summary>
		/// The user is allowed to perform diagnostic functions on WRCs.
		/// </summary>
		Diagnostics = 1,

		/// <summary>
		/// The user is allowed to request a new RF channel.
		/// </summary>
		RfChannel = 2,

		/// <summary>
		///		The user can generate randomized versions of VLC configuration.
		/// </summary>
		VlcRandom = 3,

		/// <summary>
		/// The user can access lower-level features of WRCs.
		/// </summary>
		EngineeringTools = 4
	}
}
