namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Status byte of a WRC configuration device's acknowledgement, one for each step of an OTA
    /// transfer. Names of different app versions stand for the same code.
    /// </summary>
    public enum DeviceAcks : byte
    {
        /// <summary>
        /// The device accepted the start of a stack or application update.
        /// </summary>
        OtaStartAck = 1,

        /// <summary>
        /// Answer to the info query; the four bytes after the status hold the MTU size.
        /// </summary>
        OtaInfoAck = 2,
        MtuSize = OtaInfoAck,

        /// <summary>
        /// The device accepted a raw data packet.
        /// </summary>
        OtaRawDataAck = 3,

        /// <summary>
        /// The device refused a raw data packet.
        /// </summary>
        OtaRawDataNak = 4,

        /// <summary>
        /// The device missed a packet; the four bytes after the status hold the offset to restart
        /// from.
        /// </summary>
        OtaMissedPacket = 5,
        MissedPacket = OtaMissedPacket,

        /// <summary>
        /// The device verified the received image.
        /// </summary>
        OtaVerify = 6,

        /// <summary>
        /// The device activated the new image.
        /// </summary>
        OtaActivationSuccess = 7,

        /// <summary>
        /// No answer came in time (set by the app, never sent by a device).
        /// </summary>
        Timeout = 0xFF,
        ResponseTimeout = Timeout
    }
}
