/*
 * Builds the device announce send command (0x4001) with a one-byte parameter block that carries
 * Period.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;


	public class AduraDeviceAnnounceSendPayload : AduraCommandPayload {
		private const int PayloadLength = 1;
		/// <summary>
		/// Always written as the only parameter byte, so the block is the single value 0.
		/// </summary>
		private const int Period = 0;

		public AduraDeviceAnnounceSendPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraDeviceAnnounceSendPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraDeviceAnnounceSendPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraDeviceAnnounceSendPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}


		/// <summary>
		/// With a one-byte block, the framed header ends with a length byte of 1, the Params tag
		/// and then 0.
		/// </summary>
		public static AduraDeviceAnnounceSendPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds) {
			var payloadBytes = new byte[PayloadLength];
			payloadBytes[0] = Period;
			return new AduraDeviceAnnounceSendPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x4001, payloadBytes));
		}
	}
}
