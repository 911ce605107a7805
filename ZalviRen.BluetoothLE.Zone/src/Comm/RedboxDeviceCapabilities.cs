using System;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Capability byte of a Redbox scan response (byte 1 of the legacy layout, byte 3 from format 6
    /// on). Several names stand for one bit because the app's versions named them differently.
    /// </summary>
    [Flags]
    public enum RedboxDeviceCapabilities : byte
    {
        None = 0x00,

        /// <summary>
        /// The device has a controllable (working) output.
        /// </summary>
        Controllable = 0x01,
        Working = Controllable,

        /// <summary>
        /// The device can host a group.
        /// </summary>
        GroupHostable = 0x02,
        Group = GroupHostable,

        /// <summary>
        /// The device is networked over the wireless (XBee) radio.
        /// </summary>
        XbeeNetworking = 0x04,
        Wireless = XbeeNetworking,
        Networked = XbeeNetworking,

        /// <summary>
        /// The device is an edge device (nConfig bridge).
        /// </summary>
        EdgeDevice = 0x08,
        IsNconfig = EdgeDevice,

        /// <summary>
        /// The device has an onboard switch.
        /// </summary>
        OnboardSwitch = 0x10,

        /// <summary>
        /// The device is battery powered.
        /// </summary>
        BatteryPowered = 0x20,

        /// <summary>
        /// Second generation device, whose application is programmable over the air (OAD).
        /// </summary>
        Generation2 = 0x40,
        ApplicationProgrammableByOAD = Generation2,

        /// <summary>
        /// The device has a photocell.
        /// </summary>
        PhotoCell = 0x80
    }
}
