using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Text;

namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents the payload of a user label response payload.
    /// </summary>
    public class DeviceUserLabelPayload : SimpleBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceUserLabelPayload(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Deivice User Label information.</param>
        public DeviceUserLabelPayload(byte[] payloadBytes) : base(payloadBytes) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceUserLabelPayload(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing Deivice User Label information.</param>
        public DeviceUserLabelPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceUserLabelPayload(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing Deivice User Label information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public DeviceUserLabelPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) { }

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Deivice User Label information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected DeviceUserLabelPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) { }

        #endregion

        #region Methods

        /// <summary>
        /// Method to retrieve the <see cref="DeviceId"/> associated with this payload.
        /// </summary>
        public DeviceId GetDeviceId()
        {
            return new DeviceId(this.GetBytes(0, 4));
        }

        /// <summary>
        /// Method to retrieve the user label associated with this payload.
        /// </summary>
        public string GetUserLabel()
        {
            return this.GetString(4, 20, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Used to create a <see cref="DeviceUserLabelPayload"/> from raw bytes.
        /// </summary>
        /// <param name="deviceId">The value to use when constructing the payload.</param>
        /// <param name="userLabel">The user label use when constructing the payload.</param>
        public static DeviceUserLabelPayload FromValues(DeviceId deviceId, string userLabel)
        {
            if (userLabel == null)
            {
                // A null label is rejected up front, before any bytes are written.
                throw new ArgumentNullException("userLabel", "User Label can't be null.");
            }

            var firstChunk = deviceId.ToBytes();
            const int userLabelMaxChars = 20;
            // The buffer holds a 4-byte device id followed by a 20-byte label area.
            const int length = 4 + userLabelMaxChars;
            const int startIndex = 4;
            var buffer = new byte[length];
            firstChunk.CopyTo(buffer, 0);
            // The label is truncated on a UTF-8 character boundary so it fits in 20 bytes.
            System.Text.Encoding.UTF8.GetBytes(userLabel, 0, userLabel.GetUtf8CharCount(userLabelMaxChars), buffer, startIndex);
            return new DeviceUserLabelPayload(buffer);
        }

        #endregion
    }
}
