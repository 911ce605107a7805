namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Action byte written to a WRC configuration device's OTA action characteristic.
    /// </summary>
    public enum Actions : byte
    {
        /// <summary>
        /// Starts a stack firmware update.
        /// </summary>
        StartStackUpdate = 1,

        /// <summary>
        /// Starts an application firmware update.
        /// </summary>
        StartAppUpdate = 2,

        /// <summary>
        /// Asks for the device's OTA information (MTU size).
        /// </summary>
        QueryWrcInfo = 3,

        /// <summary>
        /// Aborts the running update.
        /// </summary>
        AbortOta = 4,

        /// <summary>
        /// Ends the transfer and asks the device to verify the image.
        /// </summary>
        FinishOta = 5,

        /// <summary>
        /// Activates the verified image and resets the device.
        /// </summary>
        ActivateAndReset = 6
    }
}
