/*
 * Builds the clear command (0x40a0), which has no parameters. Its framed header therefore ends
 * with a zero length byte and has no Params field.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;

	public class AduraClearPayload : AduraCommandPayload {
		public AduraClearPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraClearPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraClearPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraClearPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public static AduraClearPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds) {
			return new AduraClearPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x40a0, new byte[0]));
		}

		/// <summary>
		/// A null destination makes the base builder leave out the destination field, so the header
		/// starts with the address-mode tag.
		/// </summary>
		public static AduraClearPayload FromValues(AduraAddressMode mode, List<int> groupIds) {
			return FromValues(null, mode, groupIds);
		}
	}
}
