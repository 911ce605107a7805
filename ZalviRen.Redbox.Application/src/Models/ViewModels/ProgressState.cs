namespace ZalviRen.Redbox.Application.Models.ViewModels {
	/// <summary>
	/// The state of in progress operations or discovered group state.
	/// </summary>
	public enum ProgressState {
		/// <summary>
		///		Not yet started.
		/// </summary>
		NotStarted,

		/// <summary>
		///		In progress.
		/// </summary>
		InProgress,

		/// <summary>
		/// Has already failed.
		/// </summary>
		Failed,

		/// <summary>
		/// Has already succeeded.
		/// </summary>
		Succeeded,

		/// <summary>
		/// Finished without doing anything.
		/// </summary>
		Skipped,

		/// <summary>
		/// Was canceled by user.
		/// </summary>
		Canceled,

		/// <summary>
		/// Does not apply to this group member.
		/// </summary>
		NotApplicable,

		/// <summary>
		/// Finished, but some members failed.
		/// </summary>
		Partial,
		CompletedWithWarningOrError = Partial,

		/// <summary>
		/// Names other versions use for Succeeded.
		/// </summary>
		Success = Succeeded,
		Finished = Succeeded
	}
}
