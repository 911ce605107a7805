/*
 * Wraps a window of a byte array as a read-only list of bytes. Constructors either copy the input
 * into a new array or share the caller's array, and chunks built from another chunk share its
 * array by default, so sub-chunks cost no copying. Resegment and GetBoundAdjustedByteCount clamp
 * offsets and counts to the window. The read helpers return copies, hex, text, sub-chunks, CRCs
 * and hash codes, and every IList mutator throws NotSupportedException.
 */
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace ZalviRen.nLight.SensorNet.Packets
{
	/// <summary>
	///     Acts as a wrapper around a byte array, a chunk of memory that will not be modified. This is useful for a
	///     substantial array containing many packets, so those packets can reference a portion of the larger memory. This
	///     allows a large number of packets to be constructed very quickly, with out any byte copying.
	/// </summary>
	/// <remarks>
	///     We cannot use ArraySegment in c# because the "internal byte[] Array" is exposed publicly <see
	///     cref="ArraySegment{T}.Array" />
	/// </remarks>
	public abstract class ImmutableBinaryChunk : IList<byte>
	{
		#region properties

		protected ArraySegment<byte> Segment { get; set; }

		#endregion

		#region constructor
		/// <summary>
		/// untrustedInputSource defaults to false here, so the new chunk shares the parent's array
		/// through a window computed relative to the parent.
		/// </summary>
		protected ImmutableBinaryChunk(ImmutableBinaryChunk chunk, int offset = 0, int count = -1, bool untrustedInputSource = false)
			: this(Resegment(chunk.Segment, offset, count), untrustedInputSource)
		{
		}

		protected ImmutableBinaryChunk(byte[] bytes, bool untrustedInputSource = true)
			: this(new ArraySegment<byte>(bytes), untrustedInputSource)
		{
		}

		/// <summary>
		/// -1 means no checksum has been recorded yet; only VerifyChecksum reads or sets it.
		/// </summary>
		private int _crc = -1;

		/// <summary>
		/// When untrusted, the window is copied into a new array, so later changes to the caller's
		/// array don't show through.
		/// </summary>
		protected ImmutableBinaryChunk(ArraySegment<byte> segment, bool untrustedInputSource = true)
		{
			var constrainedSegment = segment;

			//If the input source is untrusted, copy the data into an immutable memory segment
			if (untrustedInputSource)
			{
				var bytes = segment.ToArray();
				constrainedSegment = new ArraySegment<byte>(bytes);
			}

			Segment = constrainedSegment;
		}

		#endregion

		#region static helpers
		/// <summary>
		/// For a segment at offset 4 with count 10, offset 3 and count -1 give offset 7 and count
		/// 7. Count 20 is clamped to 7. Offset 12 leaves -2 bytes and throws.
		/// </summary>
		protected static ArraySegment<byte> Resegment(ArraySegment<byte> segment, int offset = 0, int count = -1)
		{
			if (offset < 0)
				throw new ArgumentOutOfRangeException(nameof(offset));

			var actualCount = segment.Count - offset;
			if (count >= 0)
				actualCount = Math.Min(count, actualCount);

			if (actualCount < 0)
				throw new ArgumentOutOfRangeException(nameof(offset));

			var actualOffset = segment.Offset + offset;
			ArraySegment<byte> newSegment = new ArraySegment<byte>(segment.Array, actualOffset, actualCount);

			return newSegment;
		}

		protected static ArraySegment<byte> Trim(ArraySegment<byte> segment, int count = -1)
		{
			// helper function to trim an ArraySegment
			return Resegment(segment, 0, count);
		}

		/// <summary>
		/// The segment constructor of SimpleBinaryChunk copies, so the result owns its own array.
		/// </summary>
		protected static ImmutableBinaryChunk Freeze(ArraySegment<byte> segment, int count = -1)
		{
			// Creates a copy of the segment, creating a new array for the segment
			return new SimpleBinaryChunk(Trim(segment, count));
		}
		#endregion

		#region checksum
		/// <summary>
		/// Calls exist only in DEBUG builds. The first call records the CRC and each later call
		/// throws if the bytes have changed since.
		/// </summary>
		[Conditional("DEBUG")]
		private void VerifyChecksum()
		{
			var currentChecksum = GetCrc16();
			if ((_crc >= 0) && (currentChecksum != _crc))
				throw new InvalidOperationException("Byte array has been modified");

			_crc = currentChecksum;
		}


		public int GetCrc16()
		{
			// CRC-16 over the window only, using polynomial 0x8005.
			return BitHelper.CalcCrc16(Segment, 0x8005);
		}
		#endregion

		#region sub sequence
		public int Length => Segment.Count;

		/// <summary>
		/// For example, a total of 10 and an offset of 4 give 6 when byteCount is negative, or 3
		/// when byteCount is 3.
		/// </summary>
		protected static int GetBoundAdjustedByteCount(int totalByteLength, int byteOffset, int byteCount)
		{
			int adjustedByteCount = totalByteLength - byteOffset;

			if (byteCount >= 0)
				return Math.Min(byteCount, adjustedByteCount);

			return adjustedByteCount;
		}

		public byte[] GetBytes(int offset = 0, int count = -1)
		{
			int byteCount = GetBoundAdjustedByteCount(Length, offset, count);

			var buffer = new Byte[byteCount];

			CopyBytes(offset, buffer, 0, byteCount);

			return buffer;
		}

		public void CopyBytes(int sourceOffset, byte[] buffer, int bufferOffset = 0, int count = -1)
		{
			int byteCount = GetBoundAdjustedByteCount(Length, sourceOffset, count);

			// Throws when the destination array is shorter than the number of bytes to copy.
			if (buffer.Length < byteCount)
				throw new ArgumentOutOfRangeException("count", "Count exceeds buffer length");

			Array.Copy(Segment.Array, Segment.Offset + sourceOffset, buffer, bufferOffset, byteCount);
		}
		#endregion

		public string GetHex(int offset = 0, int count = -1)
		{
			// A negative count means up to the end of the window.
			count = count < 0 ? (Length - offset) : count;

			return BitHelper.BytesToHex(Segment.Array, Segment.Offset + offset, count);
		}

		public ImmutableBinaryChunk GetChunk(int offset = 0, int count = -1)
		{
			// The sub-chunk shares this chunk's array; nothing is copied.
			return new SimpleBinaryChunk(this, offset, count);
		}

		public string GetString(int offset = 0, int count = -1, Encoding encoding = null, char[] trimChars = null)
		{
			encoding = encoding ?? Encoding.UTF8;

			var actualOffset = Segment.Offset + offset;

			if (count < 0)
				count = Segment.Count - offset;

			// The text ends at the first zero byte in range, if there is one. For example, bytes
			// 41 42 00 43 give count 2 and the string "AB".
			var end = Segment.Array.IndexOf((byte)0, actualOffset, count) - actualOffset;

			if (end >= 0)
				count = end;

			return encoding.GetString(Segment.Array, actualOffset, count).Trim((trimChars ?? new char[0]));
		}

		#region IEnumerable<>
		public IEnumerator<byte> GetEnumerator()
		{
			return new ListSlice<byte>(Segment.Array, Segment.Offset, Segment.Count, true).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
		#endregion

		#region IList<>

		void ICollection<byte>.Add(byte item)
		{
			throw new NotSupportedException();
		}

		void ICollection<byte>.Clear()
		{
			throw new NotSupportedException();
		}

		bool ICollection<byte>.Contains(byte item)
		{
			return this.IndexOf(item) >= 0;
		}

		public void CopyTo(byte[] array, int arrayIndex)
		{
			Array.Copy(Segment.Array, Segment.Offset, array, arrayIndex, Length);
		}

		bool ICollection<byte>.Remove(byte item)
		{
			throw new NotSupportedException();
		}

		int ICollection<byte>.Count => Segment.Count;

		bool ICollection<byte>.IsReadOnly => true;

		public int IndexOf(byte item)
		{
			// Returns -1 when the byte is absent.
			var index = Segment.Array.IndexOf(item, Segment.Offset, Segment.Count);
			// Turns the array index back into an index relative to the window.
			return index < 0 ? -1 : index - Segment.Offset;
		}

		void IList<byte>.Insert(int index, byte item)
		{
			throw new NotSupportedException();
		}

		void IList<byte>.RemoveAt(int index)
		{
			throw new NotSupportedException();
		}

		public byte this[int index]
		{
			// The index is added to the segment offset, so index 0 is the first byte of the
			// window.
			get { return Segment.Array[index + Segment.Offset]; }

			set { throw new NotSupportedException(); }
		}
		#endregion

		#region object
		public override string ToString()
		{
			return this.GetHex();
		}

		public override int GetHashCode()
		{
			unchecked
			{
				var length = Length;
				var hashCode = length.GetHashCode();

				// The hash mixes the length with at most the first 30 bytes, so chunks of equal
				// length that differ only after byte 30 hash alike.
				var max = Math.Min(length, 30);
				for (int i = 0; i < max; i++)
				{
					hashCode = (hashCode*397) ^ Segment.Array[i + Segment.Offset].GetHashCode();
				}

				return hashCode;
			}
		}
		#endregion
	}
}
