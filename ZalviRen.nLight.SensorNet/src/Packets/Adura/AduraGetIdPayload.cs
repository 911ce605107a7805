/*
 * Builds the get ID command (0x40c5), which has no parameters. Its header ends with the command ID
 * and a length byte of 0.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;

	public class AduraGetIdPayload : AduraCommandPayload {
		public AduraGetIdPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraGetIdPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraGetIdPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraGetIdPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		/// <summary>
		/// The destination, mode and groups pass straight through to the shared header builder
		/// unchanged.
		/// </summary>
		public static AduraGetIdPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds) {
			return new AduraGetIdPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x40c5, new byte[0]));
		}
	}
}
