namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// Power state of the Bluetooth adapter, as raised by <see cref="IBleAdapter.StateChanged"/>.
    /// </summary>
    public enum BleAdapterState
    {
        PoweredOn = 0,
        PoweredOff = 1,
        Unavailable = 2
    }
}
