namespace ZalviRen.nLight.SensorNet.Packets.ExtendedLabels
{
    /// <summary>
    /// A class that contains constant values for extended labels.
    /// </summary>
    public class ExtendedLabelConstants 
    {
        /// <summary>
        /// Max length of a label that will fit in an extended labels message to a device.
        /// </summary>
        public const int MaxLabelLength = 20;

        /// <summary>
        /// Max length of any read payload.
        /// </summary>
        public const int MaxReadPayloadLength = 24;

        /// <summary>
        /// Max length of any write payload.
        /// </summary>
        public const int MaxWritePayloadLength = 23;
    }
}
