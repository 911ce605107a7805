/*
 * Builds the set device label command (0x40cc) from a fixed 20-byte label field. Labels are cut
 * off or zero-padded to that width.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Adura {
	using System;
	using System.Collections.Generic;

	public class AduraSetDeviceLabelPayload : AduraCommandPayload {
		/// <summary>
		/// The payload is always exactly this long, whatever the label length.
		/// </summary>
		public const int LabelLength = 20;

		public AduraSetDeviceLabelPayload(byte[] payloadBytes)
			: base(payloadBytes) {
		}

		public AduraSetDeviceLabelPayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment) {
		}

		public AduraSetDeviceLabelPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count) {
		}

		protected AduraSetDeviceLabelPayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource) {
		}

		public static AduraSetDeviceLabelPayload FromValues(string destination, AduraAddressMode mode, List<int> groupIds, string label) {
			var payloadBytes = new byte[LabelLength];
			var offset = 0;
			for (var i = 0; i < LabelLength; i++) {
				// Each char is cast to a byte, keeping only its low eight bits. A label of "Hall"
				// gives four bytes followed by sixteen zeros, and characters past the twentieth
				// are dropped.
				if (label.Length > i) {
					payloadBytes[offset] = (byte)label[i];
				}
				else {
					payloadBytes[offset] = 0;
				}
				offset++;
			}
			return new AduraSetDeviceLabelPayload(AduraCommandPayload.FromValues(destination, mode, groupIds, 0x40cc, payloadBytes));
		}
	}
}
