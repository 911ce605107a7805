using System;
using System.Text;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Text;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata {
	/// <summary>
	/// Contains two bytes representing the Group ID, followed by a null-terminated 
	/// string representing the group's user label. The length of the packet can vary 
	/// based on the length of the string.
	/// </summary>
	public class ReadGroupLabelResponsePayload : ImmutableBinaryChunk {
		
		#region Construction

		public ReadGroupLabelResponsePayload(byte[] payloadBytes) : base(payloadBytes, true) {
		}

		public ReadGroupLabelResponsePayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true) {
		}

		public ReadGroupLabelResponsePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count, false) {
		}

		protected ReadGroupLabelResponsePayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {
		}

		#endregion

		#region Accessors

		public bool IsValid {
			// Only the two leading marker bytes are checked; the group ID and label that follow
			// are not validated here.
			get { return this[0] == 0xc9 && this[1] == 0x04; }
		}	

		[CLSCompliant(false)]
		public ushort GroupId {
			// Bytes 2-3 after the two marker bytes; the byte order is whatever
			// BitHelper.BytesToUInt16 uses, and it matches UInt16ToBytes in FromValue.
			get { return BitHelper.BytesToUInt16(GetBytes(2, 2)); }
		}

		public string Label {
			// The label runs from offset 4 to the null terminator written by FromValue.
			get { return GetString(4); }
		}

		#endregion

		#region Factory methods

		/// <returns>Newly constructed payload</returns>
		/// <param name="groupId"> The group ID </param>
		/// <param name="label">The group label</param>
		[CLSCompliant(false)]
		public static ReadGroupLabelResponsePayload FromValue(ushort groupId, string label) {
			if(label == null) {
				throw new ArgumentNullException("label");
			}
			byte[] labelBytes = Encoding.UTF8.GetBytes(label);
			// Layout is 2 marker bytes, 2 group ID bytes, the UTF-8 label, then 1 terminator; e.g.
			// "Lobby" gives 4 + 5 + 1 = 10 bytes. The label is not truncated.
			byte[] payloadBytes = new byte[4 + labelBytes.Length + 1];
			payloadBytes[0] = 0xc9;
			payloadBytes[1] = 0x04;
			Array.Copy(BitHelper.UInt16ToBytes(groupId), 0, payloadBytes, 2, 2);
			Array.Copy(labelBytes, 0, payloadBytes, 4, labelBytes.Length);
			// Already zero in a new array; setting it keeps the terminator explicit.
			payloadBytes[4 + labelBytes.Length] = 0;
			return new ReadGroupLabelResponsePayload(payloadBytes);
		}

		#endregion

	}

}
