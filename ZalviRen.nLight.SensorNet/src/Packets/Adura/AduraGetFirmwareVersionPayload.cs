/*
 * Builds the get firmware version command (0x40c9), which carries no parameters. Its framed header
 * holds only the optional destination, address mode, group filters, command ID and a zero length
 * byte.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;

	public class AduraGetFirmwareVersionPayload : AduraCommandPayload {
		public AduraGetFirmwareVersionPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraGetFirmwareVersionPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraGetFirmwareVersionPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraGetFirmwareVersionPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		/// <summary>
		/// The empty array is the reason no Params tag is written after the length byte.
		/// </summary>
		public static AduraGetFirmwareVersionPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds) {
			return new AduraGetFirmwareVersionPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x40c9, new byte[0]));
		}
	}
}
