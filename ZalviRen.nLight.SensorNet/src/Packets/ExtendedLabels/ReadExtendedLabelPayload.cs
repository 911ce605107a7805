using System;

namespace ZalviRen.nLight.SensorNet.Packets.ExtendedLabels
{
    /// <summary>
    /// This represents a payload used when reading extended labels.
    /// </summary>
    public class ReadExtendedLabelPayload : ImmutableBinaryChunk
    {
        #region Properties

        /// <summary>
        /// Gets the button index.
        /// </summary>
        public int ButtonIndex { get; private set; }

        /// <summary>
        /// Gets the extended label type.
        /// </summary>
        public ExtendedLabelType LabelExtendedType { get; private set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="ReadExtendedLabelPayload"/>.
        /// </summary>
        /// <param name="payloadBytes">A byte array representing the extended label.</param>
        /// <param name="extendedLabelsType">The extended label type.</param>
        /// <param name="buttonIndex">The button index.</param>
        public ReadExtendedLabelPayload(byte[] payloadBytes, ExtendedLabelType extendedLabelsType, int buttonIndex) : 
            base(payloadBytes, true)
        {
            this.LabelExtendedType = extendedLabelsType;
            this.ButtonIndex = buttonIndex;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Retrieves the label associated with this instance.
        /// </summary>
        [CLSCompliant(false)]
        public string GetLabel()
        {
            // The payload must echo 0x00, the requested label type and the button index in bytes 1
            // to 3; on any mismatch the method returns null instead of a label.
            if (this.Length < 4 || this[1] != 0x00 || this[2] != (byte)this.LabelExtendedType || this[3] != this.ButtonIndex)
            {
                // For some reason the payload didn't match up to the extended label type or button index we expected.
                return null;
            }

            // A payload that is exactly 4 bytes holds no label text, so an empty string is
            // returned.
            return this.Length == 4 ? string.Empty : this.GetString(4, ExtendedLabelConstants.MaxLabelLength);
        }

        #endregion
    }
}
