using System;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata
{
    ///<summary>
    /// This class represents the payload of a <c>SensorNet</c> packet
    /// specially constructed to represent metadata.
    ///</summary>
    public class MetadataPayload : ImmutableBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="ImmutableBinaryChunk(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing metadata information.</param>
        public MetadataPayload(byte[] payloadBytes) : base(payloadBytes, true) {}
        
        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="ImmutableBinaryChunk(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing metadata information.</param>
        public MetadataPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true) {}

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="ImmutableBinaryChunk(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing metadata information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public MetadataPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count, false) {}

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing metadata information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected MetadataPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {}

        #endregion

        #region Device Parent ID methods

        /// <summary>
        /// Returns the <see cref="DeviceId"/> associated with this payload.
        /// </summary>
        public DeviceId GetDeviceID()
        {
            // The device id is read from bytes 0 to 3 as hex.
            return new DeviceId(this.GetHex(0, 4));
        }

        /// <summary>
        /// Returns the <see cref="DeviceId"/> associated with parent to this device in this payload.
        /// </summary>
        public DeviceId GetParentID()
        {
            // The parent id is read from bytes 4 to 7, directly after the device id.
            return new DeviceId(this.GetHex(4, 4));
        }

        /// <summary>
        /// A value indicating whether or not the device was dropped (Bit 4: 0=added, 1=dropped).
        /// If this value is not dropped, it indicates the device was added.
        /// </summary>
        public bool DeviceWasDropped { get { return (this[8] & 0x10) > 0; } }

        /// <summary>
        /// A value indicating whether or not the device was added (Bit 4: 0=added, 1=dropped).
        /// If this value is not added, it indicates the device was dropped.
        /// </summary>
        public bool DeviceWasAdded { get { return !this.DeviceWasDropped; } }

        /// <summary>
        /// The port number of the device on the parent (Bits 0-3).
        /// </summary>
        public int PortNumber { get { return this[8] & 0x0F; } }

        #endregion
    }
}
