/*
 * Encodes and decodes a fixed 20-byte UTF-8 device label, with a panel variant that puts one zero
 * byte in front of the label.
 */
using System;
using System.Text;
using ZalviRen.Utils.Text;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata {
	public class UserLabelPayload : ImmutableBinaryChunk {
		
		/// <summary>
		/// Length in bytes of the label field.
		/// </summary>
		public const int StringLength = 20;
		
		public UserLabelPayload(byte[] payloadBytes) : base(payloadBytes, true) {
		}

		public UserLabelPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true) {
		}

		public UserLabelPayload(ImmutableBinaryChunk chunk, 
			int offset = 0, int count = -1) : base(chunk, offset, count, false) {
		}	

		protected UserLabelPayload(byte[] payloadBytes, bool untrustedInputSource) : 
			base(payloadBytes, untrustedInputSource) {
		}

		public string GetUserLabel() {
			return GetString(0, 20, Encoding.UTF8);
		}

		public string GetPanelUserLabel() {
			return GetString(2, 22, Encoding.UTF8);
		}

		public static UserLabelPayload PanelLabelFromValue(string userLabel) {
			return FromValue(userLabel, true);
		}

		public static UserLabelPayload FromValue(string userLabel) {
			return FromValue(userLabel, false);
		}

		/// <summary>
		/// The array starts zero-filled, so a label whose UTF-8 form is shorter than 20 bytes is
		/// padded with zero bytes. The panel form is 21 bytes long, with the label at offset 1.
		/// </summary>
		private static UserLabelPayload FromValue(string userLabel, bool nPanelLabel = false) {
			if(userLabel == null) {
				throw new ArgumentNullException("userLabel");
			}
			var maxLabelLength = 20;
			var desiredPayloadLength = maxLabelLength;
			var labelOffset = 0;
			if(nPanelLabel) {
				desiredPayloadLength++;
				labelOffset++;
			}
			var sendingData = new byte[desiredPayloadLength];
			if(nPanelLabel) {
				sendingData[0] = 0x00;
			}
			// The character count comes from GetUtf8CharCount with the 20-byte limit.
			// Encoding.GetBytes throws if the encoded characters do not fit in the array from
			// labelOffset onward.
			Encoding.UTF8.GetBytes(userLabel, 0, userLabel.GetUtf8CharCount(maxLabelLength), sendingData, labelOffset);
			return new UserLabelPayload(sendingData, false);
		}
	}
}
