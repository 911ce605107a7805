/*
 * Builds the partial-read command (0x408b) with an eight-byte block of four little-endian ushorts:
 * nvid, index, length and offset. The public password constants are values for those four fields.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System.Collections.Generic;

	using ZalviRen.Utils.Bits;

	/// <summary>
	/// Payload for READ_PARTIAL command
	/// </summary>
	public class AduraNetworkReadPartialPayload : AduraCommandPayload {
		public const int PasswordNvid = 391;
		public const int PasswordIndex = 0;
		public const int PasswordLength = 16;
		public const int PasswordOffset = 0;

		/// <summary>
		/// Each field takes two bytes, which is why the payload buffer is 8 bytes.
		/// </summary>
		private const int NvidLength = 2;
		private const int IndexLength = 2;
		private const int LengthLength = 2;
		private const int OffsetLength = 2;

		public AduraNetworkReadPartialPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraNetworkReadPartialPayload(System.ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraNetworkReadPartialPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraNetworkReadPartialPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		/// <summary>
		/// Example: nvid 391, index 0, length 16 and offset 0 encode as 87 01 00 00 10 00 00 00.
		/// </summary>
		public static AduraNetworkReadPartialPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds, int nvid, int index, int length, int offset) {
			byte[] payload = new byte[8];
			int totalConsumed = 0;

			LittleEndianBitConverter bitConvertor = new LittleEndianBitConverter();
			// Each int argument is cast to ushort, so values outside 0-65535 keep only their low
			// 16 bits.
			bitConvertor.CopyBytes((ushort)nvid, payload, totalConsumed);
			totalConsumed += 2;

			bitConvertor.CopyBytes((ushort)index, payload, totalConsumed);
			totalConsumed += 2;

			bitConvertor.CopyBytes((ushort)length, payload, totalConsumed);
			totalConsumed += 2;

			bitConvertor.CopyBytes((ushort)offset, payload, totalConsumed);
			totalConsumed += 2;

			return new AduraNetworkReadPartialPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x408b, payload));
		}
	}
}
