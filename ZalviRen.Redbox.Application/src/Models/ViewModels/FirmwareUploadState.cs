namespace ZalviRen.Redbox.Application.Models.ViewModels {
	/// <summary>
	/// The current state of a WRC firmware upload.
	/// </summary>
	public enum FirmwareUploadState {
		/// <summary>
		///		Received, but not yet uploaded.
		/// </summary>
		Ready = 1,
		
		/// <summary>
		///		In the process of uploading to a WRC.
		/// </summary>
		Uploading,
		
		/// <summary>
		/// Preparing to restore a previous backup to cloned devices.
		/// </summary>
		Preclone,
		
		/// <summary>
		///		In the process of cloning data from a different WRC.
		/// </summary>
		Cloning,
		
		/// <summary>
		///		Has successfully written to the WRC.
		/// </summary>
		Completed,
		
		/// <summary>
		///		There were errors within the WRC or local data.
		/// </summary>
		Error,
		
		/// <summary>
		///		User requested the WRC stop the update process.
		/// </summary>
		Cancelled,
		
		/// <summary>
		///		The requested update is the same as what is installed.
		/// </summary>
		AlreadyUpToDate
	}
}
