/*
 * Concrete binary chunk. Its public byte-array and segment constructors copy their input, and the
 * chunk constructor shares the parent's array. FromHex and FromSegments build new arrays
 * themselves and pass false to skip a second copy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets
{
	public class SimpleBinaryChunk : ImmutableBinaryChunk
	{
		public SimpleBinaryChunk(Byte[] bytes)
			: base(bytes, true)
		{
		}

		public SimpleBinaryChunk(ArraySegment<byte> segment)
			: base(segment, true)
		{
		}

		public SimpleBinaryChunk(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
			: base(chunk, offset, count)
		{
		}

		protected SimpleBinaryChunk(byte[] bytes, bool untrustedInputSource)
			: base(bytes, untrustedInputSource)
		{
		}

		public static SimpleBinaryChunk FromHex(string hex)
		{
			return new SimpleBinaryChunk(BitHelper.HexToBytes(hex), false);
		}

		public static SimpleBinaryChunk FromSegments(params IList<byte>[] segments)
		{
			return new SimpleBinaryChunk(segments.FlattenList(), false);
		}

		/// <summary>
		/// Shared zero-length chunk.
		/// </summary>
		public static readonly ImmutableBinaryChunk Empty = new SimpleBinaryChunk(new byte[0]);
	}
}
