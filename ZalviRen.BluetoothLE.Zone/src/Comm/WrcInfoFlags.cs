using System;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Flags byte of a WRC info block (byte 16). Names of different app versions stand for the same
    /// bit.
    /// </summary>
    [Flags]
    public enum WrcInfoFlags : byte
    {
        None = 0x00,

        /// <summary>
        /// The device is available for configuration.
        /// </summary>
        Available = 0x01,
        ConfigMode = Available,

        /// <summary>
        /// The device is in use (has a job running).
        /// </summary>
        InUse = 0x02,
        Job = InUse,

        /// <summary>
        /// The device's battery is low.
        /// </summary>
        LowBattery = 0x04,

        /// <summary>
        /// A connection needs a password (paid connection).
        /// </summary>
        PayForConnection = 0x08,
        Password = PayForConnection,

        /// <summary>
        /// The device detected a problem.
        /// </summary>
        ProblemDetected = 0x10,

        /// <summary>
        /// The device accepts smartphone provisioning.
        /// </summary>
        SmartphoneProvisioningMode = 0x20,

        /// <summary>
        /// The device sends the extended beacon.
        /// </summary>
        ExtendedBeacon = 0x40,

        /// <summary>
        /// The device type is to be shown.
        /// </summary>
        ShowDeviceType = 0x80
    }
}
