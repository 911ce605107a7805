namespace ZalviRen.Redbox.Application.Models.ViewModels {
	/// <summary>
	/// The status result for adding a device to a group.
	/// </summary>
	public enum GroupNetworkAddStatuses {

		/// <summary>
		/// Device was added successfully.
		/// </summary>
		Success = 0,

		/// <summary>
		/// Device group cannot be found or is invalid.
		/// </summary>
		InvalidGroup = 1,

		/// <summary>
		/// Device RF channel configuration does not match the edge device
		/// in the target group.
		/// </summary>
		EdgeDeviceMismatch = 2,

		/// <summary>
		/// The edge device of the target group is invalid.
		/// </summary>
		InvalidEdgeDevice = 3,

		/// <summary>
		/// The device cannot connect to the edge device of the target group.
		/// </summary>
		BadConnectivity = 4,

		/// <summary>
		/// Target edge device could not be commissioned.
		/// </summary>
		FailedDataUpdate = 5,

		/// <summary>
		/// Target edge device could not be put in iCommission mode.
		/// </summary>
		FailedBatteryDevice = 6,

		/// <summary>
		/// This result means some useful data is available under the
		/// specific list of (sub)statuses contained.
		/// </summary>
		Incomplete = 7
	}
}
