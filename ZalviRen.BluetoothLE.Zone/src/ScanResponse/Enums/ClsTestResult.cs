namespace ZalviRen.BluetoothLE.Zone.ScanResponse.Enums
{
    /// <summary>
    /// Result of a CLS self test. A result is 0xFF or a combination of the failure bits 0x20, 0x40
    /// and 0x80 (0 meaning the test passed), as the device history checks.
    /// </summary>
    public enum ClsTestResult
    {
        /// <summary>
        /// The test passed.
        /// </summary>
        Passed = 0x00,

        /// <summary>
        /// The lamp failed.
        /// </summary>
        LampFailure = 0x20,

        /// <summary>
        /// The battery failed.
        /// </summary>
        BatteryFailure = 0x40,

        /// <summary>
        /// The charger failed.
        /// </summary>
        ChargerFailure = 0x80,

        /// <summary>
        /// The test has not been run.
        /// </summary>
        NotTested = 0xFF
    }
}
