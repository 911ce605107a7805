namespace ZalviRen.Redbox.Application.Models.ViewModels {
	/// <summary>
	/// The result status of the operation to migrate a network.
	/// </summary>
	public enum GroupNetworkChannelMigrationStatuses {
		/// <summary>
		/// Network has been migrated Successfully.
		/// </summary>
		Success = 0,

		/// <summary>
		/// The network cannot be migrated because there are devices in the network.
		/// </summary>
		HasNetworkedDevices = 1,

		/// <summary>
		/// The network is invalid.
		/// </summary>
		InvalidGroup = 2,

		/// <summary>
		/// The edge device residing outside the network is invalid.
		/// </summary>
		InvalidEdgeDevice = 3,

		/// <summary>
		/// Target device for migration does not match the network's current channel
		/// </summary>
		SelectedChannelDoesNotMatchExistingTargetChannel = 4,

		/// <summary>
		/// This result means some useful data is available under the
		/// specific list of (sub)statuses contained.
		/// </summary>
		Incomplete = 5
	}
}
