namespace ZalviRen.nLight.SensorNet.Comm
{
    /// <summary>
    /// On to Down start at 1; zero is NoChange.
    /// </summary>
    public enum OnOffUpDown
    {
        On = 0x01,
        Off = 0x02,
        Up = 0x03,
        Down = 0x04,

        /// <summary>
        /// Names other versions use: no change of state, and the tap that dims up or (triple
        /// tap) down.
        /// </summary>
        NoChange = 0x00,
        TapDimUp = Up,
        TripleTap = Down,

        /// <summary>
        /// The flag bit that marks an exert of the pole channel in the packed channel byte.
        /// </summary>
        ExertPoleChannel = 0x80
    }
}
