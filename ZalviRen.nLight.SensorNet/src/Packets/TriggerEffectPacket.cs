/*
 * A packet whose extended subject byte is typed as TriggerEffectSubject. Every constructor funnels
 * into ExtendedSubjectPacket with a main subject and the extended-subject byte. Overloads without
 * a SensorNetSubject default to TriggerEffectCommand. SubjectString shows the extended subject's
 * enum name.
 */
using System.Collections.Generic;

using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets
{
    public class TriggerEffectPacket : ExtendedSubjectPacket
    {
        public TriggerEffectSubject ExtendedSubject { get { return (TriggerEffectSubject) ExtendedSubjectByte; } }
        protected override string SubjectString { get { return ExtendedSubject.ToString(); } }

        /// <summary>
        /// Wraps an already parsed packet through the base class.
        /// </summary>
        public TriggerEffectPacket(SensorNetPacket packet) : base(packet) { }

        public TriggerEffectPacket(DeviceId destinationID, DeviceId sourceID, TriggerEffectSubject subject, params IList<byte>[] payloadChunks) : this(destinationID, sourceID, subject, SimpleBinaryChunk.FromSegments(payloadChunks)) { }
        public TriggerEffectPacket(DeviceId destinationID, DeviceId sourceID, TriggerEffectSubject subject, byte[] payload) : this(destinationID, sourceID, subject, new SimpleBinaryChunk(payload)) { }
        public TriggerEffectPacket(DeviceId destinationId, DeviceId sourceId, TriggerEffectSubject extSubject, ImmutableBinaryChunk payload = null)
            : this(destinationId, sourceId, (SensorNetSubject) (byte) (SensorNetSubject.TriggerEffectCommand), extSubject, payload) { }

        /// <summary>
        /// Lets a caller pair another main subject with a trigger-effect extended subject.
        /// </summary>
        public TriggerEffectPacket(DeviceId destinationID, DeviceId sourceID, SensorNetSubject subject, TriggerEffectSubject extSubject, ImmutableBinaryChunk payload = null)
            : base(destinationID, sourceID, subject, (byte) extSubject, payload) { }

    }
}
