namespace ZalviRen.Redbox.Application.Models.ViewModels {
	/// <summary>
	/// The state of a <see cref="GroupMember"/> in relation to its <see cref="Group"/>.
	/// </summary>
	public enum DeviceNetworkState {

		/// <summary>
		/// Device is saved in <see cref="Group"/> membership.
		/// </summary>
		Saved = 0,

		/// <summary>
		/// Device is locally aware of <see cref="Group"/> membership.
		/// </summary>
		LocallyUnknown = 1,

		/// <summary>
		/// Device needs to be (re-)commissioned in <see cref="Group"/> membership.
		/// </summary>
		Missing = 2,

		/// <summary>
		/// Device does not know about or care about <see cref="Group"/> membership.
		/// </summary>
		NotApplicable = 3,

		/// <summary>
		/// Names another version uses: Valid for a saved device, Ghost for a device only the
		/// network knows.
		/// </summary>
		Valid = Saved,
		Ghost = LocallyUnknown
	}
}
