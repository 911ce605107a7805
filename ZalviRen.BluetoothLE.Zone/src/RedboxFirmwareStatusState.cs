namespace ZalviRen.BluetoothLE.Zone
{
    /// <summary>
    /// Firmware state reported in byte 13 of the Redbox status characteristic.
    /// </summary>
    public enum RedboxFirmwareStatusState : byte
    {
        /// <summary>
        /// No deploy is pending.
        /// </summary>
        None = 0,

        /// <summary>
        /// Every device of the group checked in and the deploy is pending.
        /// </summary>
        NormalDeployPending = 1,

        /// <summary>
        /// The check-in time ran out and the deploy is pending.
        /// </summary>
        TimeoutDeployPending = 2
    }
}
