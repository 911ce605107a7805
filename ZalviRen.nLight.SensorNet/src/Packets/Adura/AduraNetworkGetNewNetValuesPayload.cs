/*
 * Builds the get new network values command (0x40a7), which has no parameters. Its framed header
 * ends with a length byte of 0 and no Params tag.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;

	public class AduraNetworkGetNewNetValuesPayload : AduraCommandPayload {
		public AduraNetworkGetNewNetValuesPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraNetworkGetNewNetValuesPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraNetworkGetNewNetValuesPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraNetworkGetNewNetValuesPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		/// <summary>
		/// Whatever destination, mode and groups are given become the only variable parts of the
		/// header.
		/// </summary>
		public static AduraNetworkGetNewNetValuesPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds) {
			return new AduraNetworkGetNewNetValuesPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x40a7, new byte[0]));
		}
	}
}
