using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents the payload of a ChecksumPayload message on the SensorNet.
    /// </summary>
    public class ChecksumPayload : SimpleBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="SimpleBinaryChunk(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Metadata Checksum information.</param>
        public ChecksumPayload(byte[] payloadBytes) : base(payloadBytes) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="SimpleBinaryChunk(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing Metadata Checksum information.</param>
        public ChecksumPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="SimpleBinaryChunk(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing Metadata Checksum information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public ChecksumPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) { }

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Metadata Checksum information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected ChecksumPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) { }

        #endregion

        #region Properties

        /// <summary>
        /// A <see cref="DeviceId"/> instance that describes the device Id (always first four bytes of payload).
        /// </summary>
        public DeviceId DeviceId
        {
            // The device id takes bytes 0 to 3.
            get { return new DeviceId(this.GetBytes(0, 4)); }
        }

        /// <summary>
        /// Contains the Metadata Checksum instance stored as a string.
        /// </summary>
        public string Checksum
        {
            // The checksum is the hex of bytes 4 to 7, so four bytes give an 8-character string.
            get { return BitHelper.BytesToHex(this.GetBytes(4, 4)); }
        }

        #endregion
    }
}
