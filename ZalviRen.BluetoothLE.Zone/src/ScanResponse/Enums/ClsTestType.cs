namespace ZalviRen.BluetoothLE.Zone.ScanResponse.Enums
{
    /// <summary>
    /// Type of a CLS emergency lighting self test, as carried in the dynamic advertisement and the
    /// stored device history.
    /// </summary>
    public enum ClsTestType
    {
        /// <summary>
        /// Short functional test.
        /// </summary>
        Functional = 0,

        /// <summary>
        /// Full duration (battery) test.
        /// </summary>
        Duration = 1
    }
}
