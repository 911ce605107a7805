/*
 * Handles a SensorNet packet whose first payload byte is an extended subject. The constructor that
 * copies a generic packet takes Payload[0] as that byte and keeps the rest from offset 1 as the
 * payload. The header is one byte longer and carries the extended subject in its last byte, and
 * equality, hashing and ToString include it.
 */
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets
{
	public abstract class ExtendedSubjectPacket : SensorNetPacket
	{
		protected readonly byte ExtendedSubjectByte;
		protected abstract string SubjectString { get; }

		protected ExtendedSubjectPacket(SensorNetPacket packet) : this(
			packet.DestinationID, packet.SourceID, packet.Subject, packet.Payload[0],
			packet.Payload.GetChunk(1))
		{
		}

		protected ExtendedSubjectPacket(DeviceId destinationId, DeviceId sourceId, SensorNetSubject subject,
			byte extendedSubject, ImmutableBinaryChunk payload)
			: base(destinationId, sourceId, subject, payload)
		{
			ExtendedSubjectByte = extendedSubject;
		}

		/// <summary>
		/// Accounts for the extra header byte holding the extended subject.
		/// </summary>
		public override int BinaryLength => base.BinaryLength + 1;

		protected override byte[] BuildSubjectBuffer()
		{
			return new byte[12];
		}

		protected override byte[] GetHeaderBytes()
		{
			var header = base.GetHeaderBytes();
			header[header.Length - 1] = ExtendedSubjectByte;
			return header;
		}

		public override bool Equals(object obj)
		{
			var eSp = obj as ExtendedSubjectPacket;
			// Equality needs both the base fields and the extended subject byte to match.
			return base.Equals(eSp) && (ExtendedSubjectByte == eSp.ExtendedSubjectByte);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				return base.GetHashCode()*397 ^ ExtendedSubjectByte.GetHashCode();
			}
		}

		public override string ToString()
		{
			var bytes = GetBytes();
			// The CRC is read from the last two bytes of the serialized packet, high byte first.
			int crc = bytes[bytes.Length - 2] << 8 | bytes[bytes.Length - 1];

			return $"{0xA5:X2} dst:{DestinationID} src:{SourceID} len:{BinaryLength:X2} subj:{(byte)Subject:X2}/{Subject} xsubj: {ExtendedSubjectByte:X2}/{SubjectString} {Payload} crc:{crc:X4}";
		}
	}
}
