namespace ZalviRen.BluetoothLE.Zone
{
    /// <summary>
    /// The content of a device's status characteristic, filled from the notified bytes.
    /// </summary>
    public interface IBtStatusCharacteristic
    {
        /// <summary>
        /// Parses the specified raw data into this instance.
        /// </summary>
        /// <param name="rawData">The raw data.</param>
        void Parse(byte[] rawData);
    }
}
