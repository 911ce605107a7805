namespace ZalviRen.Redbox.Application.Models.WebApiTypes {
	/// <summary>
	/// The level of access to application tasks.
	/// </summary>
	public enum UserAccessType {

		/// <summary>
		/// User represents a person only allowed to view information.
		/// </summary>
		View = 1,

		/// <summary>
		/// User represents a person allowed to both view and actively
		/// perform tasks.
		/// </summary>
		Edit = 2
	}
}
