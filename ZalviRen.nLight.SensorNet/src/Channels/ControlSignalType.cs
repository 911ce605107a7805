namespace ZalviRen.nLight.SensorNet.Channels
{
    /// <summary>
    /// Enumeration of different signal types that exist on the ^-bus.
    /// Note: Roman numeral values are taken directly from bits 8..12 of each control
    ///       channel on the +-bus.  Care should be taken when extending this enumeration,
    ///       if you are extending the ^-bus protocol.
    /// </summary>
    public enum ControlSignalType
    {
        /// <summary>
        /// These values sit in a five-bit field, so any new member must stay at 31 or below.
        /// </summary>
        Switch = 0x01,    // I
        Occupancy = 0x02, // II
        Photocell = 0x03, // III
        StateRequest = 0x04,  // IV
        SwitchEvent = 0x05,   // V
        /// <summary>
        /// The names other versions give the occupancy and photocell signals.
        /// </summary>
        DALIOccupancy = Occupancy,
        DALI2 = Photocell,
        Daylight = Photocell
    }
}
