/*
 * Payload chunk that holds a VLC code, read as a VlcId from its first 7 bytes and built from one
 * by FromValue.
 */
using System;

namespace ZalviRen.nLight.SensorNet.Packets.IndoorPositioning
{
	public class VlcCodePayload : SimpleBinaryChunk
	{
		public VlcCodePayload(byte[] payloadBytes)
			: base(payloadBytes)
		{
		}

		public VlcCodePayload(ArraySegment<byte> payloadSegment)
			: base(payloadSegment)
		{
		}

		public VlcCodePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count)
		{
		}

		protected VlcCodePayload(byte[] payloadBytes, bool untrustedInputSource)
			: base(payloadBytes, untrustedInputSource)
		{
		}

		/// <summary>
		/// Copies bytes 0 to 6 into a new VlcId on each access.
		/// </summary>
		public VlcId Id => new VlcId(GetBytes(0,7));

		public static VlcCodePayload FromValue(VlcId id)
		{
			return new VlcCodePayload(id.ToBytes());
		}
	}
}
