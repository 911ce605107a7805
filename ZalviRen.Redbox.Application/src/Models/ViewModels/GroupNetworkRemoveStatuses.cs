namespace ZalviRen.Redbox.Application.Models.ViewModels {
	/// <summary>
	/// The status result for remove a device from a group.
	/// </summary>
	public enum GroupNetworkRemoveStatuses {
		/// <summary>
		/// WRC was removed from the group (or was not in it) successfully.
		/// </summary>
		Success = 0,

		/// <summary>
		/// Device group cannot be found or is invalid.
		/// </summary>
		InvalidGroup = 1,

		/// <summary>
		/// The device being removed is the current edge device of the group.
		/// </summary>
		InvalidEdgeDevice = 2,

		/// <summary>
		/// There are network members unable to exit nStravaganza mode.
		/// </summary>
		FailedEdgeDeviceReset = 3,
	}
}
