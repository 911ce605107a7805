/*
 * Reads the common fields of an Adura reply straight from the backing array, relative to
 * Segment.Offset. It decodes a four-byte source as hex text starting at offset 1 and a
 * little-endian command ID at offset 5. The reply classes in this folder inherit these fields and
 * add their own offsets.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Linq;

	using ZalviRen.Utils.Bits;

	public class AduraResponse : ImmutableBinaryChunk {
		private const int SourceOffset = 1;
		private const int SourceLength = 4;
		private const int CommandOffset = 5;

		public AduraResponse(byte[] payloadBytes)
			: base(payloadBytes, true) {
		}

		public AduraResponse(ArraySegment<byte> payloadSegment)
			: base(payloadSegment, true) {
		}

		public AduraResponse(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count, false) {
		}

		protected AduraResponse(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public string Source {
			get {
				// Bytes 1-4 are converted in array order to a hex string.
				return this.Segment.Array.Skip(this.Segment.Offset + SourceOffset).Take(SourceLength).ToArray().BytesToHex();
			}
		}

		public int Command {
			get {
				LittleEndianBitConverter lbc = new LittleEndianBitConverter();
				// Read as signed 16-bit, so a command ID of 0x8000 or above would come back
				// negative.
				return lbc.ToInt16(this.Segment.Array, this.Segment.Offset + CommandOffset);
			}
		}
	}
}
