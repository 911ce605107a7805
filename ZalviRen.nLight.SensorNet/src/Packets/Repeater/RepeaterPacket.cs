/*
 * Treats a sensor-net packet's extended subject byte as a RepeaterSubject. Each constructor apart
 * from the one wrapping an existing packet builds a payload chunk if needed and ends in the
 * constructor taking both subjects, which hands the extended subject to the base as a byte.
 */
using System.Collections.Generic;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.Repeater
{
	/// <summary>
	/// A packet whose extended subject is a RepeaterSubject.
	/// </summary>
	public class RepeaterPacket : ExtendedSubjectPacket
	{
		public RepeaterSubject ExtendedSubject => (RepeaterSubject) ExtendedSubjectByte;

		/// <summary>
		/// Reports the extended subject's name instead of the base subject.
		/// </summary>
		protected override string SubjectString => ExtendedSubject.ToString();

		public RepeaterPacket(SensorNetPacket packet) : base(packet)
		{
		}

		public RepeaterPacket(DeviceId destinationID, DeviceId sourceID, RepeaterSubject subject,
			params IList<byte>[] payloadChunks)
			: this(
				destinationID, sourceID, subject, SimpleBinaryChunk.FromSegments(payloadChunks))
		{
		}

		/// <summary>
		/// The byte array is wrapped in a SimpleBinaryChunk before the chunk constructor runs.
		/// </summary>
		public RepeaterPacket(DeviceId destinationID, DeviceId sourceID, RepeaterSubject subject,
			byte[] payload)
			: this(
				destinationID, sourceID, subject, new SimpleBinaryChunk(payload))
		{
		}

		/// <summary>
		/// Uses base subject 0xCA when none is given.
		/// </summary>
		public RepeaterPacket(DeviceId destinationId, DeviceId sourceId, RepeaterSubject extSubject, ImmutableBinaryChunk payload = null) : this(destinationId, sourceId, (SensorNetSubject)0xCA, extSubject, payload)
		{
        }

        public RepeaterPacket(DeviceId destinationID, DeviceId sourceID, SensorNetSubject subject, RepeaterSubject extSubject, ImmutableBinaryChunk payload = null)
			: base(destinationID, sourceID, subject, (byte) extSubject, payload)
		{
		}
	}
}
