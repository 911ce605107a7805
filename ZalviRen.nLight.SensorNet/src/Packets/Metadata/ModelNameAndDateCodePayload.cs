using System;
using System.Text;
using ZalviRen.nLight.SensorNet.Packets.ExtendedLabels;
using ZalviRen.Utils.Text;


namespace ZalviRen.nLight.SensorNet.Packets.Metadata
{
    /// <summary>
    /// This class represents the payload of a <c>SensorNet</c> packet
    /// constructed to take advantage of the standardized technique for reading Product Number and Date Code.
    /// </summary>
    public class ModelNameAndDateCodePayload : ImmutableBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="ModelNameAndDateCodePayload"/>.
        /// </summary>
        /// <param name="payloadBytes">A byte array representing the model name and date code.</param>
        public ModelNameAndDateCodePayload(byte[] payloadBytes) : base(payloadBytes, true) { }
        
        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="ImmutableBinaryChunk(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing model name and date code information.</param>
        public ModelNameAndDateCodePayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true) {}

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="ImmutableBinaryChunk(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing model name and date code information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public ModelNameAndDateCodePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count, false) {}

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing model name and date code information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected ModelNameAndDateCodePayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {}

        #endregion

        #region Model Name and Date Code Methods

        /// <summary>
        /// Returns the model name associated with this payload.
        /// </summary>
        public string GetModelName()
        {
            // The model name is read from the first MaxLabelLength (20) bytes.
            return this.GetString(0, ExtendedLabelConstants.MaxLabelLength);
        }

        /// <summary>
        /// Returns the date code associated with this payload.
        /// </summary>
        public string GetDateCode()
        {
            // The date code occupies bytes 20 to 23, straight after the 20-byte model name.
            return this.GetString(20, 4);
        }

        /// <summary>
        /// Used to create a <see cref="ModelNameAndDateCodePayload"/> from raw bytes.
        /// </summary>
        /// <param name="modelName">The model name to use when creating the payload.</param>
        /// <param name="dateCode">The product date code to use when creating the payload.</param>
        public static ModelNameAndDateCodePayload FromValues(string modelName, string dateCode)
        {
            // Check for nulls
            if (modelName == null)
            {
                throw new ArgumentNullException("modelName");
            }
            if (dateCode == null)
            {
                throw new ArgumentNullException("dateCode");
            }
            // Check the date code for correctness
            if (dateCode.Length != 4 || !Array.TrueForAll(dateCode.ToCharArray(), char.IsDigit))
            {
                throw new ArgumentException("Date code must consist of exactly 4 digits", "dateCode");
            }

            // Extend it to a byte array of the proper length
            const int factoryDataLength = 24;
            // The buffer is 24 bytes: 20 for the model name plus 4 for the date code. Unused bytes
            // stay zero.
            var buffer = new byte[factoryDataLength];

            // Copy in the model name, cutting it to whole characters that fit in 20 bytes if longer, or leaving zeroes at the end if shorter
            Encoding.UTF8.GetBytes(modelName, 0, modelName.GetUtf8CharCount(ExtendedLabelConstants.MaxLabelLength), buffer, 0);
            // Copy in the date code
            Encoding.UTF8.GetBytes(dateCode, 0, dateCode.Length, buffer, ExtendedLabelConstants.MaxLabelLength);

            // The false argument marks this buffer as a trusted source, since it was built here.
            return new ModelNameAndDateCodePayload(buffer, false);
        }

        #endregion
    }
}
