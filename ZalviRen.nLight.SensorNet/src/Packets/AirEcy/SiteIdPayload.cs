using System;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents the payload of a SiteId message on the SensorNet.
    /// </summary>
    public class SiteIdPayload : SimpleBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="SimpleBinaryChunk(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Site Id information.</param>
        public SiteIdPayload(byte[] payloadBytes) : base(payloadBytes) {}
        
        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="SimpleBinaryChunk(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing Site Id information.</param>
        public SiteIdPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment) {}

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="SimpleBinaryChunk(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing Site Id information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public SiteIdPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) {}

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Site Id information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected SiteIdPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {}

        #endregion

        #region Methods

        /// <summary>
        /// Method to retrieve the value associated with the site id in this payload.
        /// </summary>
        /// <returns>
        /// A <see cref="Guid"/> which is the value of the site id.
        /// </returns>
        public Guid GetSiteId()
        {
            // Guid(byte[]) throws unless exactly 16 bytes are given; the byte order matches
            // ToByteArray in FromValue.
            return new Guid(this.GetBytes(0, 16));
        }
        
        /// <summary>
        /// Used to create a <see cref="SiteIdPayload"/> from a <see cref="Guid"/> bytes.
        /// </summary>
        public static SiteIdPayload FromValue(Guid siteId)
        {
            // The mixed-endian layout from Guid.ToByteArray is sent as-is, so GetSiteId
            // round-trips the same value.
            return new SiteIdPayload(siteId.ToByteArray());
        }

        #endregion
    }
}
