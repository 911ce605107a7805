namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// Type byte of an advertising data structure (Bluetooth assigned numbers, "Generic Access
    /// Profile" data types).
    /// </summary>
    public enum AdvertisingDataType : byte
    {
        /// <summary>
        /// Incomplete list of 16-bit service UUIDs (0x02); the mesh parsers compare it with
        /// their 2-byte service ids.
        /// </summary>
        IncompleteLocalService16BitIdList = 0x02,
        CompleteLocalService16BitIdList = 0x03,
        PartialListOf128BitServiceClassUuids = 0x06,
        CompleteLocalName = 0x09,
        ServiceData = 0x16,
        ManufacturerSpecificData = 0xFF
    }
}
