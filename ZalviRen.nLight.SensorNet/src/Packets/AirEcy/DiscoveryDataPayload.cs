/*
 * Decodes one 10-byte discovery record: a two-byte network address, a two-byte end-device count, a
 * four-byte ID and two one-byte RSSI readings. EdgeDeviceDiscoveryPayload builds one of these per
 * record.
 */
namespace ZalviRen.nLight.SensorNet.Packets.AirEcy {
	using System;
	using System.Linq;
	using ZalviRen.nLight.Ids;
	using ZalviRen.Utils.Bits;

	public class DiscoveryDataPayload : SimpleBinaryChunk {
		public DiscoveryDataPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public DiscoveryDataPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public DiscoveryDataPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected DiscoveryDataPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public NetworkAddress RecydAddress {
			get {
				return new NetworkAddress(this.GetBytes(0, 2));
			}
		}

		public int NumberOfEndDevices {
			get {
				return this.GetBytes(2, 2).BytesToUInt16();
			}
		}
		public int ElcypseId {
			get {
				// The four bytes are read as unsigned and then cast to int, so values above
				// int.MaxValue come out negative.
				return (int)this.GetBytes(4, 4).BytesToUInt32();
			}
		}

		public int RssiUpstream {
			get {
				// Byte 8 is read as signed; for example, 0xC4 gives -60.
				return (sbyte)this.GetBytes(8, 1).First();
			}
		}

		public int RssiDownstream {
			get {
				// Byte 9 is read as signed, the same way as RssiUpstream.
				return (sbyte)this.GetBytes(9, 1).First();
			}
		}

	}
}
