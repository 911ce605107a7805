/*
 * Builds the network configure command (0x4095) from a fixed 32-byte parameter block: channel, PAN
 * ID, gateway group, port, an 8-byte extended PAN, a security-options byte and a 16-byte key. The
 * options byte is assembled from the SecurityFlags bits based on changeKey, whether a key is
 * given, and SB327Mode.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;

	using ZalviRen.Utils.Bits;

	public class AduraNetworkConfigurePayload : AduraCommandPayload {
		/// <summary>
		/// The field lengths sum to the 32-byte buffer: 1 + 2 + 2 + 2 + 8 + 1 + 16.
		/// </summary>
		private const int ChannelLength = 1;
		private const int PanLength = 2;
		private const int GatewayGroupLength = 2;
		private const int VirtualPortLength = 2;
		private const int ExtendedPanLength = 8;
		private const int SecurityOptionsLength = 1;
		private const int KeyLength = 16;

		[Flags]
		private enum SecurityFlags {
			ChangeKey = 0x1,
			UseCustomKey = 0x2,
			SetNetworkEncryptionKey = 0x4,
		}

		public AduraNetworkConfigurePayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraNetworkConfigurePayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraNetworkConfigurePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraNetworkConfigurePayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public static AduraNetworkConfigurePayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds, int channel, int panId, int gatewayGroup, int port, bool changeKey, string key, bool SB327Mode = false) {
			byte[] payload = new byte[32];

			int offset = 0;
			LittleEndianBitConverter bitConvertor = new LittleEndianBitConverter();

			// Channel is cast to a single byte; the PAN ID, gateway group and port follow as
			// little-endian ushorts at offsets 1, 3 and 5.
			payload[offset] = (byte)channel;
			offset += 1;
			bitConvertor.CopyBytes((ushort)panId, payload, offset);
			offset += 2;

			bitConvertor.CopyBytes((ushort)gatewayGroup, payload, offset);
			offset += 2;
			bitConvertor.CopyBytes((ushort)port, payload, offset);
			offset += 2;

			for (int idx = 0; idx < ExtendedPanLength; idx++) {
				payload[offset] = 0xAD; // the Adura EPAN
				offset += 1;
			}

			// Without changeKey, the key is blanked, so neither key bit is set and the key field
			// is all zeros.
			var options = 0;
			if (changeKey) {
				options |= (int)SecurityFlags.ChangeKey;
			}
			else {
				key = string.Empty;
			}
			// Example: changeKey true with key "abc" gives options 0x3.
			if (key != string.Empty) {
				options |= (int)SecurityFlags.UseCustomKey;
			}

			// SB327Mode replaces the options instead of adding to them, leaving only 0x4 set.
			if (true == SB327Mode) {
				options = (int)SecurityFlags.SetNetworkEncryptionKey;
			}

			payload[offset] = (byte)options;
			offset += 1;

			// Each key char is cast to a byte, keeping only its low eight bits. Keys longer than
			// 16 are cut off, and shorter ones are zero-padded.
			for (int idx = 0; idx < KeyLength; idx++) {
				if (key.Length > idx) {
					payload[offset] = (byte)key[idx];
				}
				else {
					payload[offset] = 0;
				}
				offset += 1;
			}

			return new AduraNetworkConfigurePayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x4095, payload));
		}
	}
}
