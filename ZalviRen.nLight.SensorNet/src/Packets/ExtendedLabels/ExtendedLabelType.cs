namespace ZalviRen.nLight.SensorNet.Packets.ExtendedLabels
{
    /// <summary>
    /// Byte 1 of a write <c>[0x01, type, button, label]</c> and byte 2 of a read reply: which
    /// label of the button is meant.
    /// </summary>
    public enum ExtendedLabelType : byte
    {
        Scene = 0x00,
        Button = 0x01,
    }
}
