/*
 * Builds the network scan command (0x4096) from a four-byte block. The channel start, channel stop
 * and filter bytes are fixed at zero; only the scan duration comes from the caller.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;

	public class AduraNetworkScanPayload : AduraCommandPayload {
		/// <summary>
		/// These constants fill bytes 0-2 of every scan payload.
		/// </summary>
		private const int ChannelStart = 0;
		private const int ChannelStop = 0;
		private const int AduraFilter = 0;
		private const int PayloadLength = 4;

		public AduraNetworkScanPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraNetworkScanPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraNetworkScanPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraNetworkScanPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}


		/// <summary>
		/// The payload length is four, so the framed header carries a length byte of 4 followed by
		/// the Params tag and the four bytes.
		/// </summary>
		public static AduraNetworkScanPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds, int scanDuration) {
			var payloadBytes = new byte[PayloadLength];
			var offset = 0;
			payloadBytes[offset] = ChannelStart;
			offset++;
			payloadBytes[offset] = ChannelStop;
			offset++;
			payloadBytes[offset] = AduraFilter;
			offset++;
			// The scan duration is cast to a byte, so values above 255 wrap; for example, 300 is
			// sent as 44.
			payloadBytes[offset] = (byte)scanDuration;
			offset++;
			return new AduraNetworkScanPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x4096, payloadBytes));
		}
	}
}
