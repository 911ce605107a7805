using System;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// GATT characteristic properties, with the bit values of the Bluetooth Core specification
    /// (Android's GattProperty uses the same bits).
    /// </summary>
    [Flags]
    public enum BleCharacteristicProperties
    {
        None = 0,
        Broadcast = 0x01,
        Read = 0x02,
        WriteWithoutResponse = 0x04,
        WriteNoRepsonse = WriteWithoutResponse,
        Write = 0x08,
        Notify = 0x10,
        Indicate = 0x20,
        AuthenticatedSignedWrites = 0x40,
        ExtendedProperties = 0x80
    }
}
