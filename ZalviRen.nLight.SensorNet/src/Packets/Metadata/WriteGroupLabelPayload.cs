using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;
using System.Text;
using ZalviRen.Utils.Text;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata {

	/// <summary>
	/// Contains a one byte descriptor, followed by two bytes representing the Group ID, 
	/// followed by a null-terminated string representing the group's user label. The 
	/// length of the packet can vary based on the length of the string.
	/// </summary>
	public class WriteGroupLabelPayload : ImmutableBinaryChunk {
		
		#region Construction

		public WriteGroupLabelPayload(byte[] payloadBytes) : base(payloadBytes, true) {
		}

		public WriteGroupLabelPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true) {
		}

		public WriteGroupLabelPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count, false) {
		}

		protected WriteGroupLabelPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {
		}

		#endregion

		#region Accessors

		[CLSCompliant(false)]
		public ushort GroupId {
			// Bytes 1-2, after the one-byte 0x03 descriptor.
			get { return BitHelper.BytesToUInt16(GetBytes(1, 2)); }
		}

		public string Label {
			// The label runs from offset 3 to the null terminator.
			get { return GetString(3); }
		}

		#endregion

		#region Factory methods

		/// <returns>Newly constructed payload</returns>
		/// <param name="groupId"> The group ID </param>
		/// <param name="label">The group label</param>
		[CLSCompliant(false)]
		public static WriteGroupLabelPayload FromValues(ushort groupId, string label) {
			if(label == null) {
				throw new ArgumentNullException("label");
			}
			byte[] labelBytes = Encoding.UTF8.GetBytes(label);
			// 1 descriptor byte, 2 group ID bytes, the label, then 1 terminator; e.g. "Hall" gives
			// 3 + 4 + 1 = 8 bytes. The label is not truncated here.
			byte[] payloadBytes = new byte[3 + labelBytes.Length + 1];
			payloadBytes[0] = 0x03;
			Array.Copy(BitHelper.UInt16ToBytes(groupId), 0, payloadBytes, 1, 2);
			Array.Copy(labelBytes, 0, payloadBytes, 3, labelBytes.Length);
			payloadBytes[3 + labelBytes.Length] = 0;
			return new WriteGroupLabelPayload(payloadBytes);
		}

		#endregion

	}

}
