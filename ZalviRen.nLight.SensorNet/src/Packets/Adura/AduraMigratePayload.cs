/*
 * Builds the migrate command (0x4137), whose four-byte parameter block holds a delay. One
 * FromValues overload leaves out the destination and forwards null so that no destination field is
 * written.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System.Collections.Generic;
	using ZalviRen.Utils.Bits;

	public class AduraMigratePayload : AduraCommandPayload {
		private const int PayloadLength = 4;

		public AduraMigratePayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraMigratePayload(System.ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraMigratePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraMigratePayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		/// <summary>
		/// Forwards a null destination, so the header begins with the address-mode tag.
		/// </summary>
		public static AduraMigratePayload FromValues(AduraAddressMode mode, List<int> groupIds, int delay) {
			return FromValues(null, mode, groupIds, delay);
		}

		public static AduraMigratePayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds, int delay) {
			byte[] payload = new byte[PayloadLength];

			// delay is an int written little-endian over all four bytes; for example, 1000 becomes
			// E8 03 00 00.
			new LittleEndianBitConverter().CopyBytes(delay, payload, 0);

			return new AduraMigratePayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x4137, payload));
		}
	}
}
