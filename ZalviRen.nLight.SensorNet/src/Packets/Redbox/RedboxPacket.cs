/*
 * Wraps an extended-subject packet for Redbox traffic and reads its extended subject byte as a
 * RedboxSubject. The constructors funnel into one another. Chunk lists are joined with
 * SimpleBinaryChunk.FromSegments, and raw bytes are wrapped in a SimpleBinaryChunk. A missing
 * SensorNet subject defaults to RedboxPackets, and the last constructor passes everything to the
 * base with the Redbox subject cast to a byte.
 */
using ZalviRen.nLight.Ids;
using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class RedboxPacket : ExtendedSubjectPacket
    {

        public RedboxSubject ExtendedSubject { get { return (RedboxSubject)ExtendedSubjectByte; } }

        /// <summary>
        /// An undefined subject byte prints as its number, as enum ToString does.
        /// </summary>
        protected override string SubjectString { get { return ExtendedSubject.ToString(); } }


        public RedboxPacket(SensorNetPacket packet) : base(packet) { }

        public RedboxPacket(DeviceId destinationID, DeviceId sourceID, RedboxSubject subject, params IList<byte>[] payloadChunks) :
            this(destinationID, sourceID, subject, SimpleBinaryChunk.FromSegments(payloadChunks))
        {
        }

        public RedboxPacket(DeviceId destinationID, DeviceId sourceID, RedboxSubject subject, byte[] payload) :
            this(destinationId: destinationID, sourceId: sourceID, extSubject: subject, payload: new SimpleBinaryChunk(payload))
        {

        }

        public RedboxPacket(DeviceId destinationId, DeviceId sourceId, RedboxSubject extSubject, ImmutableBinaryChunk payload = null)
            : this(destinationId, sourceId, SensorNetSubject.RedboxPackets, extSubject, payload)
        {

        }

        public RedboxPacket(DeviceId destinationID, DeviceId sourceID, SensorNetSubject subject, RedboxSubject extSubject, ImmutableBinaryChunk payload = null) :
            base(destinationID, sourceID, subject, (byte)extSubject, payload)
        {
        }

    }
}
