/*
 * Serializes an Adura command header and holds it as an immutable binary chunk. Each command class
 * in this folder builds its own parameter bytes, hands them to FromValues and wraps the result
 * again. The builder first sizes the buffer from the optional parts that are present. It then
 * writes tag-prefixed fields in a fixed order: an optional destination, the address mode, one
 * filter per group, the command ID, a length byte and optional parameters.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;
	using ZalviRen.Utils.Bits;

	public class AduraCommandPayload : ImmutableBinaryChunk {
		/// <summary>
		/// Tags are written as one byte ahead of each field, and their values come from member
		/// order: Destination is 0 and Params is 4.
		/// </summary>
		private enum ACIdentifier {
			Destination,
			AddressMode,
			GroupFilter,
			CommandID,
			Params
		}

		/// <summary>
		/// The six always-present bytes: the address-mode tag and value, the command tag, two
		/// command-ID bytes and the length byte.
		/// </summary>
		private const int PacketMinLength = 6;
		private const int GroupFilterLength = 3;
		private const int DestinationLength = 5;

		public AduraCommandPayload(byte[] payloadBytes)
			: base(payloadBytes, true) {
		}

		public AduraCommandPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment, true) {
		}

		public AduraCommandPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count, false) {
		}

		protected AduraCommandPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public static AduraCommandPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds, int commandId, byte[] payload) {
			groupIds = groupIds ?? new List<int>();
			// Example: two groups, a three-byte payload and a destination give 6 + 3*2 + (3+1) + 5
			// = 21 bytes.
			var headerLength = PacketMinLength + GroupFilterLength * groupIds.Count;
			if (payload.Length != 0) {
				headerLength += payload.Length + 1;
			}
			if (destination != null) {
				headerLength += DestinationLength;
			}

			var headerBytes = new byte[headerLength];

			var offset = 0;
			if (destination != null) {
				var destBytes = destination.HexToBytes();
				headerBytes[offset] = (byte)ACIdentifier.Destination;
				offset += 1;

				// Only the first four decoded destination bytes are copied, in the order
				// HexToBytes returns them.
				for (int idx = 0; idx < 4; idx++) {
					headerBytes[offset] = destBytes[idx];
					offset += 1;
				}
			}

			var bitConvertor = new LittleEndianBitConverter();

			headerBytes[offset] = (byte)ACIdentifier.AddressMode;
			offset += 1;
			headerBytes[offset] = (byte)mode;
			offset += 1;

			foreach (var groupId in groupIds) {
				headerBytes[offset] = (byte)ACIdentifier.GroupFilter;
				offset += 1;
				bitConvertor.CopyBytes((ushort)groupId, headerBytes, offset);
				offset += 2;
			}

			headerBytes[offset] = (byte)ACIdentifier.CommandID;
			offset += 1;
			bitConvertor.CopyBytes((ushort)commandId, headerBytes, offset);
			offset += 2;

			// The length byte is always written, even when the payload is empty. It is cast to a
			// byte, so it only records payloads of up to 255 bytes correctly.
			headerBytes[offset] = (byte)payload.Length;
			offset += 1;

			if (payload.Length != 0) {
				headerBytes[offset] = (byte)ACIdentifier.Params;
				offset += 1;

				foreach (var payloadByte in payload) {
					headerBytes[offset] = payloadByte;
					offset += 1;
				}
			}

			// The finished header goes through the protected constructor with untrustedInputSource
			// set to false, unlike the public byte-array constructor, which passes true.
			return new AduraCommandPayload(headerBytes, false);
		}
	}
}
