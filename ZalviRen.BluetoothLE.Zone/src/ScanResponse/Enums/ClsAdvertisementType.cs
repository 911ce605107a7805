namespace ZalviRen.BluetoothLE.Zone.ScanResponse.Enums
{
    /// <summary>
    /// Header type (byte 2) of a CLS advertisement, after the 0xBEB1 marker.
    /// </summary>
    public enum ClsAdvertisementType : byte
    {
        /// <summary>
        /// Static data: CI code, VLC id, BLE UUID and firmware version.
        /// </summary>
        Static = 0,

        /// <summary>
        /// Encrypted dynamic data holding one test result.
        /// </summary>
        Dynamic = 1,

        /// <summary>
        /// Encrypted dynamic data holding a counted list of test results.
        /// </summary>
        DynamicV2 = 2
    }
}
