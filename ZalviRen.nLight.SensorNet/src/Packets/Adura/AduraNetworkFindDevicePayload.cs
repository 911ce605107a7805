/*
 * Builds the network find device command (0x40f7) from an eight-byte block. It holds the stranded
 * device's four ID bytes in reverse order, a sleepy flag, fixed migrate options and a
 * little-endian port.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System.Collections.Generic;
	using ZalviRen.Utils.Bits;

	public class AduraNetworkFindDevicePayload : AduraCommandPayload {
		private const int PayloadLength = 8;
		/// <summary>
		/// Written unchanged as parameter byte 5.
		/// </summary>
		private const byte MigrateOptions = 13;

		public AduraNetworkFindDevicePayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraNetworkFindDevicePayload(System.ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraNetworkFindDevicePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraNetworkFindDevicePayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public static AduraNetworkFindDevicePayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds, string strandedId, bool isEndDevice, int port) {
			byte[] payload = new byte[PayloadLength];
			int totalConsumed = 0;

			byte[] longId = strandedId.HexToBytes();
			// Copies decoded bytes 3 down to 0, so an ID decoding to 01 02 03 04 is sent as 04 03
			// 02 01.
			for (int i = 3; i >= 0; i--) {
				payload[totalConsumed] = longId[i];
				totalConsumed++;
			}

			if (isEndDevice) {
				payload[totalConsumed] = 1;    // Set this field to sleepy for end device type
			}
			// The offset advances in both cases, so byte 4 is 0 for devices that are not end
			// devices.
			totalConsumed++;

			payload[totalConsumed] = MigrateOptions;
			totalConsumed++;

			var lbc = new LittleEndianBitConverter();
			// The port fills bytes 6-7; the port is cast to ushort, so only its low 16 bits are
			// kept.
			lbc.CopyBytes((ushort)port, payload, totalConsumed);

			return new AduraNetworkFindDevicePayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x40f7, payload));
		}
	}
}
