namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig {
	/// <summary>
	/// Configuration of an nLight luminaire's lamps.
	/// </summary>
	public enum ControlState {
		/// <summary>
		///		Lamp(s) are fully off.
		/// </summary>
		Off,
		
		/// <summary>
		///		Lamp(s) are dimmed an indeterminate level.
		/// </summary>
		Intermediate,
		
		/// <summary>
		///		Lamp(s) are fully on.
		/// </summary>
		On
	}
}
