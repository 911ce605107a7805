namespace ZalviRen.nLight.SensorNet.Scenes {
	/// <summary>
	/// An atom of a local preset, consisting of a channel number and dim level.
	/// </summary>
	public class LocalPresetAtom {
		/// <summary>
		/// Constructs a <see cref="LocalPresetAtom"/> from the given parameters.
		/// </summary>
		/// <param name="channelNumber">The pole channel to send the scene to.</param>
		/// <param name="dimLevel">The per-mille value 0 - 1000 to set the channel to.</param>
		public LocalPresetAtom(int channelNumber, int dimLevel) {
			// Neither the channel number nor the per-mille range of 0 to 1000 is checked here.
			this.ChannelNumber = channelNumber;
			this.DimLevel = dimLevel;
		}

		/// <summary>
		/// The channel the preset belongs to.
		/// </summary>
		public int ChannelNumber { get; private set; }

		/// <summary>
		/// The dim value being sent to the channel when this preset is executed.
		/// </summary>
		public int DimLevel { get; private set; }
	}
}
