/*
 * Builds the group drop-all command (0x401a) with no parameter bytes. Only the shared header
 * fields are written, ending with a zero length byte.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;

	public class AduraGroupDropAllPayload : AduraCommandPayload {
		public AduraGroupDropAllPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraGroupDropAllPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraGroupDropAllPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraGroupDropAllPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		/// <summary>
		/// The groupIds list only adds filter fields to the header; this command contributes
		/// nothing beyond its ID.
		/// </summary>
		public static AduraGroupDropAllPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds) {
			return new AduraGroupDropAllPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x401a, new byte[0]));
		}
	}
}
