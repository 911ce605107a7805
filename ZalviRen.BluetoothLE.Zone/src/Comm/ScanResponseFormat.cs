namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Format of an access point's scan response. For the nIO-BT and Redbox layouts the value is
    /// the format byte of the advertisement itself; the CLS formats are never read from a byte.
    /// </summary>
    public enum ScanResponseFormat : byte
    {
        /// <summary>
        /// nIO-BT (OnRamp) layout, format byte 1, 11 bytes.
        /// </summary>
        OnRamp = 1,

        /// <summary>
        /// Aircover fixture layout, format byte 2, 29 bytes with a room label.
        /// </summary>
        Aircover = 2,
        Format2 = Aircover,
        AircoverV2 = Aircover,

        /// <summary>
        /// Legacy 20-byte Redbox layout with app version, BT version and the line-powered flag
        /// (V3 advertising, sent as an active scan response). Groups.AddDevice accepts the formats
        /// 4 to 6, the three Redbox formats.
        /// </summary>
        RedboxV3 = 4,
        Redbox = RedboxV3,
        ActiveScan = RedboxV3,

        /// <summary>
        /// Last legacy 20-byte Redbox layout, without V3 advertising.
        /// </summary>
        RedboxV5 = 5,

        /// <summary>
        /// Redbox layout behind the manufacturer id 0x4603, with an 8-byte local name; every
        /// later format byte uses it too.
        /// </summary>
        RedboxV6 = 6,
        Version6 = RedboxV6,

        /// <summary>
        /// CLS static advertisement.
        /// </summary>
        ClsStatic = 0xF0,

        /// <summary>
        /// CLS dynamic advertisement.
        /// </summary>
        ClsDynamic = 0xF1
    }
}
