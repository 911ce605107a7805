// Stand-in for the Android API (Android.Bluetooth enums), not Android: the Android constant values.
using System;

namespace Android.Bluetooth
{
    public enum State
    {
        Off = 10,
        TurningOn = 11,
        On = 12,
        TurningOff = 13
    }

    public enum GattStatus
    {
        Success = 0,
        ReadNotPermitted = 2,
        WriteNotPermitted = 3,
        InsufficientAuthentication = 5,
        RequestNotSupported = 6,
        InvalidOffset = 7,
        InvalidAttributeLength = 13,
        InsufficientEncryption = 15,
        ConnectionCongested = 143,
        Failure = 257
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3
    }

    public enum ProfileType
    {
        Gatt = 7
    }

    public enum GattServiceType
    {
        Primary = 0,
        Secondary = 1
    }

    public enum BluetoothTransports
    {
        Auto = 0,
        Bredr = 1,
        Le = 2
    }

    public enum GattConnectionPriority
    {
        Balanced = 0,
        High = 1,
        LowPower = 2
    }

    [Flags]
    public enum GattProperty
    {
        Broadcast = 0x01,
        Read = 0x02,
        WriteNoResponse = 0x04,
        Write = 0x08,
        Notify = 0x10,
        Indicate = 0x20,
        SignedWrite = 0x40,
        ExtendedProps = 0x80
    }

    [Flags]
    public enum GattPermission
    {
        Read = 0x01,
        Write = 0x10
    }

    [Flags]
    public enum GattDescriptorPermission
    {
        Read = 0x01,
        Write = 0x10
    }
}
