/*
 * Reads a reply to a partial read. It takes a little-endian nvid at offset 8 and a 16-byte text
 * field at offset 16, measured from the segment start, in addition to the source and command read
 * by AduraResponse.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Linq;

	using ZalviRen.Utils.Bits;

	public class AduraReadPartialResponse : AduraResponse {
		private const int NvidOffset = 8;
		private const int PasswordOffset = 16;

		public AduraReadPartialResponse(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraReadPartialResponse(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraReadPartialResponse(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraReadPartialResponse(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public int Nvid {
			get {
				LittleEndianBitConverter lbc = new LittleEndianBitConverter();
				// Read as a signed 16-bit value; for example, bytes 87 01 give 391.
				return lbc.ToInt16(this.Segment.Array, this.Segment.Offset + NvidOffset);
			}
		}

		public string Password {
			get {
				// Takes 16 bytes because the Take count is PasswordOffset, which is 16. If the
				// array ends earlier, fewer bytes are returned.
				var passwordBytes = this.Segment.Array.Skip(this.Segment.Offset + PasswordOffset).Take(PasswordOffset).ToArray();
				// The text ends at the first zero byte; if there is none, all 16 bytes are decoded
				// as UTF-8.
				var firstNull = Array.IndexOf(passwordBytes, (byte)0);
				if (firstNull >= 0) {
					return System.Text.Encoding.UTF8.GetString(passwordBytes, 0, firstNull);
				}
				return System.Text.Encoding.UTF8.GetString(passwordBytes, 0, PasswordOffset);
			}
		}
	}
}
