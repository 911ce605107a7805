namespace ZalviRen.OnRamp.Application.Controllers
{
	using System;

	/// <summary>
	///     Enum for determining what kind of on/off state this device has.
	/// </summary>
	public enum DimmingState
	{
		/// <summary>
		/// Values start at 1, so the default zero is not a valid state.
		/// </summary>
		On = 1, // not to be confused with valueOn
		Off = 2, // not to be confused with valueOff
		Value = 3
	}
}
