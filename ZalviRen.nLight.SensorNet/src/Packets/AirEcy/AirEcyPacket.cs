using System.Collections.Generic;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This class represents a savant 'AirEcy' packet. The meaning of the payload depends on the 
    /// <see cref="ExtendedSubject"/> byte in the payload.
    /// </summary>
    /// <remarks>
    /// This packet class is meant as a base class for any packet with the AirEcy as
    /// the root subject. Most implemented packets can add their own attributes that describe
    /// their contents (less error prone, clearer, faster than parsing the packet each time).
    /// Also, the <see cref="AirEcyPacket.FromPacket"/> method makes it easy to convert a generic
    /// <see cref="SensorNetPacket"/> to a more specialized packet, if available.
    /// </remarks>
    public class AirEcyPacket : ExtendedSubjectPacket
    {
        /// <summary>
        /// Returns the extended subject of this packet.
        /// </summary>
        public AirEcySubject ExtendedSubject { get { return (AirEcySubject)this.ExtendedSubjectByte; } }

        /// <summary>
        /// Returns the string representation of the extended subject of this packet.
        /// </summary>
        protected override string SubjectString { get { return this.ExtendedSubject.ToString(); } }

        /// <summary>
        /// Constructs an <see cref="AirEcyPacket"/> from the specified <see cref="SensorNetPacket"/>.
        /// Performs no sanity checking to help minimize packet creation time.
        /// </summary>
        /// <param name="packet">The packet to wrap in this instance.</param>
        public AirEcyPacket(SensorNetPacket packet) : base (packet) {}

        /// <summary>
        /// Constructs an <see cref="AirEcyPacket"/> from the specified parameters.
        /// Where the other constructors accept payload chunks, this one concatenates those chunks
        /// into a single payload.
        /// </summary>
        /// <param name="destinationID">The destination device ID for this packet.  Use <see cref="DeviceId.Default"/> for broadcast.</param>
        /// <param name="sourceID">The source device ID for this packet. Use <see cref="DeviceId.Default"/> if the client does not have an ID.</param>
        /// <param name="subject">The subject byte for this packet. This is usually <see cref="AirEcySubject.Application"/>, but can be <see cref="AirEcySubject.NetworkInfo"/> or <see cref="AirEcySubject.Management"/>.</param>
        /// <param name="payloadChunks">Zero or more byte chunk to build the payload.</param>
        public AirEcyPacket(DeviceId destinationID, DeviceId sourceID, AirEcySubject subject, params IList<byte>[] payloadChunks)
            : this(destinationID, sourceID, subject, (ImmutableBinaryChunk)SimpleBinaryChunk.FromSegments(payloadChunks)) { }

        /// <summary>
        /// Constructs an <see cref="AirEcyPacket"/> from the specified parameters.
        /// </summary>
        /// <param name="destinationID">The destination device ID for this packet.  Use <see cref="DeviceId.Default"/> for broadcast.</param>
        /// <param name="sourceID">The source device ID for this packet. Use <see cref="DeviceId.Default"/> if the client does not have an ID.</param>
        /// <param name="subject">The subject byte for this packet. This is usually <see cref="AirEcySubject.Application"/>, but can be <see cref="AirEcySubject.NetworkInfo"/> or <see cref="AirEcySubject.Management"/>.</param>
        /// <param name="payload">The bytes representing the contents of the payload.</param>
        public AirEcyPacket(DeviceId destinationID, DeviceId sourceID, AirEcySubject subject, byte[] payload)
            : this(destinationID, sourceID, subject, (ImmutableBinaryChunk)new SimpleBinaryChunk(payload)) { }

        /// <summary>
        /// Constructs an <see cref="AirEcyPacket"/> from the specified parameters.
        /// Passes the parameters to the constructor of <see cref="ExtendedSubjectPacket"/>, setting the subject of the packet to 
        /// <see cref="SensorNetSubject.AirEcy"/> and the extended subject to the value of <c>extSubject</c>.
        /// </summary>
        /// <param name="destinationId">The destination device ID for this packet.  Use <see cref="DeviceId.Default"/> for broadcast.</param>
        /// <param name="sourceId">The source device ID for this packet. Use <see cref="DeviceId.Default"/> if the client does not have an ID.</param>
        /// <param name="extSubject">The subject byte for this packet.</param>
        /// <param name="payload">The payload of this packet as a byte array (or <c>null</c> for no payload).  The payload can be up to 223 bytes in length.</param>
        public AirEcyPacket(DeviceId destinationId, DeviceId sourceId, AirEcySubject extSubject, ImmutableBinaryChunk payload =  null)
            : this(destinationId, sourceId, SensorNetSubject.AirEcy, extSubject, payload) {}

        /// <summary>
        /// Constructs an <see cref="AirEcyPacket"/> from the specified parameters.
        /// </summary>
        /// <param name="destinationID">The destination device ID for this packet.  Use <see cref="DeviceId.Default"/> for broadcast.</param>
        /// <param name="sourceID">The source device ID for this packet. Use <see cref="DeviceId.Default"/> if the client does not have an ID.</param>
        /// <param name="subject">The subject byte for this packet. This is usually <see cref="SensorNetSubject.AirEcy"/>, but could be <see cref="SensorNetSubject.AirRepeater"/>.</param>
        /// <param name="extSubject">The extended subject byte for this packet. This is usually:
        /// <para><see cref="AirEcySubject.Application"/>, but can be <see cref="AirEcySubject.NetworkInfo"/> or <see cref="AirEcySubject.Management"/>.</para>
        /// <para><see cref="AirRepeaterSubject.DiagTraffic"/> for the <see cref="SensorNetSubject.AirRepeater"/> subject byte.</para>
        /// </param>
        /// <param name="payload">The  value of the packet payload.</param>
        public AirEcyPacket(DeviceId destinationID, DeviceId sourceID, SensorNetSubject subject, AirEcySubject extSubject, ImmutableBinaryChunk payload = null)
            : base(destinationID, sourceID, subject, (byte)extSubject, payload) {}
    }
}
