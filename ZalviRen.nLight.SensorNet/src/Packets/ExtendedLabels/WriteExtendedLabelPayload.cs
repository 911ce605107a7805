using System;
using System.Linq;
using ZalviRen.Utils.Text;

namespace ZalviRen.nLight.SensorNet.Packets.ExtendedLabels
{
    /// <summary>
    /// This represents a payload used when writing extended labels.
    /// </summary>
    public class WriteExtendedLabelPayload : ImmutableBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="WriteExtendedLabelPayload"/>.
        /// </summary>
        /// <param name="payloadBytes">A byte array representing the extended label.</param>
        public WriteExtendedLabelPayload(byte[] payloadBytes) : base(payloadBytes, true) {}

        #endregion

        #region Methods

        /// <summary>
        /// Creates a new <see cref="WriteExtendedLabelPayload"/> from the specified values.
        /// </summary>
        /// <param name="extendedLabelsType">The extended labels type.</param>
        /// <param name="buttonIndex">Internal Button Index.</param>
        /// <param name="label">The value of the label.</param>
        public static WriteExtendedLabelPayload FromValues(ExtendedLabelType extendedLabelsType, int buttonIndex, string label)
        {
            // Write extended labels payload is always length 23
            const int length = 23;
            var buffer = new byte[length];

            // The layout is command, type and button in bytes 0 to 2, followed by at most 20 bytes
            // of label, giving 23 bytes.
            buffer[0] = 0x01;                                   // Write Extended Labels Command
            buffer[1] = (byte)extendedLabelsType;               // Extended Label Type
            buffer[2] = (byte)buttonIndex;                      // Button index
            // The character count is limited so that the UTF-8 bytes fit in 20, which stops a
            // multi-byte character from being split across the limit.
            var maxCharCount = label.GetUtf8CharCount(ExtendedLabelConstants.MaxLabelLength);
            System.Text.Encoding.UTF8.GetBytes(label, 0, maxCharCount, buffer, 3); // Force truncation if needed

            return new WriteExtendedLabelPayload(buffer);
        }

        #endregion
    }
}
