/*
 * Builds the blink command (0x20B1) from a two-byte parameter block, count followed by delay,
 * which AduraCommandPayload.FromValues then frames.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;

	public class AduraBlinkPayload : AduraCommandPayload {
		private const int PayloadLength = 2;

		public AduraBlinkPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraBlinkPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraBlinkPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraBlinkPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}


		/// <summary>
		/// Both values are cast to a byte, so anything above 255 keeps only its low eight bits; for
		/// example, a count of 260 is sent as 4.
		/// </summary>
		public static AduraBlinkPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds, int count, int delay) {
			byte[] payload = new byte[PayloadLength];
			payload[0] = (byte)count;
			payload[1] = (byte)delay;

			return new AduraBlinkPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x20B1, payload));
		}
	}
}
