/*
 * Wraps a SensorNet packet whose extended subject byte carries an EnOcean subject, and exposes
 * that byte as an EnOceanSubject. The constructors chain together: payload chunk lists are joined
 * with SimpleBinaryChunk.FromSegments, and byte arrays are wrapped in a SimpleBinaryChunk. Both
 * then pass through the public chunk constructor to the protected one, which hands the subject to
 * the base as a byte.
 */
using System.Collections.Generic;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.EnOcean
{
    /// <summary>
    /// Packet sent as a SensorNet extended message, with the EnOcean subject carried in the
    /// extended subject byte.
    /// </summary>
    public class EnOceanPacket : ExtendedSubjectPacket
    {
        public EnOceanSubject ExtendedSubject
        {
            // The cast is unchecked, so a byte with no matching EnOceanSubject member still yields
            // a value, and its ToString then gives the number.
            get { return (EnOceanSubject)ExtendedSubjectByte; }
        }

        protected override string SubjectString
        {
            get { return ExtendedSubject.ToString(); }
        }

        /// <summary>
        /// Lets an already received packet be read as EnOcean; the subject is decoded from its
        /// extended subject byte each time it is read.
        /// </summary>
        public EnOceanPacket(SensorNetPacket packet)
            : base(packet)
        {
        }

        public EnOceanPacket(DeviceId destinationID, DeviceId sourceID, EnOceanSubject subject, params IList<byte>[] payloadChunks)
            : this(destinationID, sourceID, subject, SimpleBinaryChunk.FromSegments(payloadChunks))
        {
        }

        public EnOceanPacket(DeviceId destinationID, DeviceId sourceID, EnOceanSubject subject, byte[] payload)
            : this(destinationID, sourceID, subject, new SimpleBinaryChunk(payload))
        {
        }

        /// <summary>
        /// Public constructors always use the extended-message subject; only subclasses may pass
        /// another.
        /// </summary>
        public EnOceanPacket(DeviceId destinationId, DeviceId sourceId, EnOceanSubject extSubject, ImmutableBinaryChunk payload = null)
            : this(destinationId, sourceId, SensorNetSubject.SensorNetExtendedMessage, extSubject, payload)
        {
        }

        /// <summary>
        /// Subclasses choose the outer SensorNet subject here, while the EnOcean subject is stored
        /// as its byte value.
        /// </summary>
        protected EnOceanPacket(DeviceId destinationID, DeviceId sourceID, SensorNetSubject subject, EnOceanSubject extSubject, ImmutableBinaryChunk payload = null)
            : base(destinationID, sourceID, subject, (byte)extSubject, payload)
        {
            
        }
    }
}
