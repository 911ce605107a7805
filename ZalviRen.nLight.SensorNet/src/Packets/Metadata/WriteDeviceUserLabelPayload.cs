/*
 * Builds and reads a 25-byte write-label command made of descriptor byte 0x07, a 4-byte device ID
 * at offsets 1–4, and a 20-byte UTF-8 label at offsets 5–24.
 */
using System;
using System.Text;
using ZalviRen.Utils.Text;
using ZalviRen.Utils.Bits;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata {

	public class WriteDeviceUserLabelPayload : SimpleBinaryChunk {

		#region Construction

		public WriteDeviceUserLabelPayload(byte[] payloadBytes) : base(payloadBytes) {
		}

		public WriteDeviceUserLabelPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment) {
		}

		public WriteDeviceUserLabelPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) {
		}

		protected WriteDeviceUserLabelPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {
		}

		

		#endregion

		#region Accessors

		/// <summary>
		/// Reads the 4 device ID bytes that FromValues copies in directly after the descriptor
		/// byte.
		/// </summary>
		public DeviceId GetDeviceId() {
			return new DeviceId(GetBytes(1, 4));
		}

		public string GetUserLabel() {
			return GetString(5, 20, Encoding.UTF8);
		}

		#endregion

		#region Factory methods

		public static WriteDeviceUserLabelPayload FromValues(DeviceId deviceId, string userLabel) {
			if(userLabel == null) {
				throw new ArgumentNullException("userLabel", "User Label can't be null.");
			}

			var deviceIdBytes = deviceId.ToBytes();
			int maxLabelBytes = 20;
			int deviceIdLength = 1; // the length of the payload descriptor
			int deviceIdBytesLength = 4; // the length of the device ID
			// 1 + 4 + 20 = 25 bytes; labelOffset 5 is the sum of the descriptor and device ID
			// lengths.
			int payloadLength = deviceIdLength + deviceIdBytesLength + maxLabelBytes;
			int labelOffset = 5;
			byte[] sendingData = new byte[payloadLength];
			sendingData[0] = 0x07;
            deviceIdBytes.CopyTo(sendingData, 1);
			// Characters are limited by GetUtf8CharCount(20). The unused tail of the label stays
			// zero because a new array is zero-filled.
			Encoding.UTF8.GetBytes(userLabel, 0, userLabel.GetUtf8CharCount(maxLabelBytes), sendingData, labelOffset);

			return new WriteDeviceUserLabelPayload(sendingData);
		}

		#endregion

	}
}
