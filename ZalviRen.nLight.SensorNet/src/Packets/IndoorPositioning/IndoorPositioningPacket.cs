/*
 * Treats a sensor-net packet's extended subject byte as an IndoorPositioningSubject. Every
 * constructor except the one wrapping an existing packet ends in the constructor taking both
 * subjects, which hands the extended subject to the base class as a byte.
 */
using System.Collections.Generic;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.IndoorPositioning
{
	/// <summary>
	/// A packet whose extended subject is an IndoorPositioningSubject.
	/// </summary>
	public class IndoorPositioningPacket : ExtendedSubjectPacket
	{
		/// <summary>
		/// The cast does not check the value, so a byte with no named member comes back as is and
		/// prints as a number.
		/// </summary>
		public IndoorPositioningSubject ExtendedSubject => (IndoorPositioningSubject)ExtendedSubjectByte;

		protected override string SubjectString => ExtendedSubject.ToString();

		public IndoorPositioningPacket(SensorNetPacket packet) : base(packet)
		{
		}

		/// <summary>
		/// SimpleBinaryChunk.FromSegments joins the chunks into one payload before the chunk
		/// constructor runs.
		/// </summary>
		public IndoorPositioningPacket(DeviceId destinationID, DeviceId sourceID, IndoorPositioningSubject subject,
			params IList<byte>[] payloadChunks)
			: this(
				destinationID, sourceID, subject, SimpleBinaryChunk.FromSegments(payloadChunks))
		{
		}

		public IndoorPositioningPacket(DeviceId destinationID, DeviceId sourceID, IndoorPositioningSubject subject,
			byte[] payload)
			: this(
				destinationID, sourceID, subject, new SimpleBinaryChunk(payload))
		{
		}

		/// <summary>
		/// Uses base subject 0xC8 when none is given.
		/// </summary>
		public IndoorPositioningPacket(DeviceId destinationId, DeviceId sourceId, IndoorPositioningSubject extSubject, ImmutableBinaryChunk payload = null) : this(destinationId, sourceId, (SensorNetSubject)0xC8, extSubject, payload)
		{
        }

        /// <summary>
        /// A null payload is passed to the base unchanged.
        /// </summary>
        public IndoorPositioningPacket(DeviceId destinationID, DeviceId sourceID, SensorNetSubject subject, IndoorPositioningSubject extSubject, ImmutableBinaryChunk payload = null)
			: base(destinationID, sourceID, subject, (byte) extSubject, payload)
		{
		}
	}
}
