namespace ZalviRen.BluetoothLE.Zone
{
    /// <summary>
    /// A client that connects to one BLE device and reports its connection state.
    /// </summary>
    public interface IBleClient
    {
    }
}
