/*
 * Reads a reply to the get-new-network-values request from fixed positions in the underlying
 * array. The positions are measured from the segment start, beyond the source and command read by
 * AduraResponse.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Linq;

	using ZalviRen.Utils.Bits;

	public class AduraNetworkGetNewNetValuesResponse : AduraResponse {
		/// <summary>
		/// Offset 8 holds the channel byte and offsets 9-10 the PAN, counted from Segment.Offset.
		/// </summary>
		private const int ChannelOffset = 8;
		private const int ChannelLength = 1;
		private const int PanOffset = 9;

		public AduraNetworkGetNewNetValuesResponse(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraNetworkGetNewNetValuesResponse(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraNetworkGetNewNetValuesResponse(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraNetworkGetNewNetValuesResponse(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public int Channel {
			get {
				// Returns the single byte at the offset as an unsigned value from 0 to 255.
				return this.Segment.Array.Skip(this.Segment.Offset + ChannelOffset).Take(ChannelLength).ToArray()[0];
			}
		}

		public int Pan {
			get {
				LittleEndianBitConverter lbc = new LittleEndianBitConverter();
				// Read as a signed 16-bit little-endian value, so a PAN of 0x8000 or above comes
				// back negative.
				return lbc.ToInt16(this.Segment.Array, this.Segment.Offset + PanOffset);
			}
		}

	}
}
