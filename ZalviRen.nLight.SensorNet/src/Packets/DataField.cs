/*
 * Reads and writes one bit field of a packet byte array, placed at StartByte and StartBit and
 * spanning BitLength bits. Every read overload funnels into the byte-array reader, which copies
 * the covering bytes and, for a single-byte field, shifts and masks out the bits. The integer
 * readers then build a big-endian number from those bytes and reject values too large for the
 * target type. The WriteToBytes overloads write int, bool, raw-byte and BitArray values back in
 * place, and a RawSettingValue picks between the int and BitArray writers by field width.
 */
using System;
using System.Collections;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.nLight.SensorNet.Packets
{
	public abstract class DataField
	{
		protected DataField(int startByte, int startBit, int bitLength)
		{
			StartByte = startByte;
			StartBit = startBit;
			BitLength = bitLength;
		}

		public int StartByte
		{
			get; protected set;
		}

		public int StartBit
		{
			get; protected set;
		}

		public int BitLength
		{
			get; protected set;
		}

		/// <summary>
		/// Bytes needed from the start of the buffer to hold the field, rounding the last partial
		/// byte up. For example, StartByte 2, StartBit 3 and BitLength 7 give 2 + (3+7+7)/8 = 4.
		/// </summary>
		public int MinimumByteArrayLength
		{
			get { return StartByte + ((StartBit + BitLength + 7)/8); }
		}

		public bool TryReadFromBytes(Byte[] bytes, out int result)
		{
			return TryReadFromBytes(new ArraySegment<byte>(bytes), out result);
		}

		public bool TryReadFromBytes(ArraySegment<Byte> bytes, out int result)
		{
			result = 0;
			ulong bits;
			// A failed read or a value above int.MaxValue returns false with result 0.
			if (!TryReadFromBytes(bytes, out bits) || bits > int.MaxValue) return false;
			result = (int) bits;
			return true;
		}

		internal bool TryReadFromBytes(Byte[] bytes, out uint result)
		{
			result = 0;
			ulong bits;
			if (!TryReadFromBytes(bytes, out bits) || bits > uint.MaxValue) return false;
			result = (uint) bits;
			return true;
		}

		internal bool TryReadFromBytes(Byte[] bytes, out ulong result)
		{
			return TryReadFromBytes(new ArraySegment<Byte>(bytes), out result);
		}

		internal bool TryReadFromBytes(ArraySegment<Byte> bytes, out ulong result)
		{
			result = 0L;

			Byte[] bits;
			// More than 8 bytes cannot fit a ulong, so wider fields fail here.
			if (!TryReadFromBytes(bytes, out bits) || bits.Length > 8) return false;

			for (int i = 0; i < bits.Length; i++)
			{
				// Bytes are combined big-endian, so {0x12, 0x34} becomes 0x1234.
				result |= (ulong)bits[i] << (8 * (bits.Length - i - 1));
			}

			return true;
		}

		public bool TryReadFromBytes(Byte[] bytes, out Byte[] result)
		{
			return TryReadFromBytes(new ArraySegment<Byte>(bytes), out result);
		}

		public bool TryReadFromBytes(ArraySegment<Byte> bytes, out Byte[] result)
		{
			// The length check uses the segment's Count, so StartByte is relative to the segment
			// offset. On failure result is an empty array, not null.
			if (bytes.Count < MinimumByteArrayLength)
			{
				result = new Byte[0];
				return false;
			}

			// One byte per started group of 8 bits, for example 12 bits give 2 bytes. Multi-byte
			// fields are copied as whole bytes and StartBit is not applied to them.
			result = new Byte[(BitLength + 7)/8];
			Array.ConstrainedCopy(bytes.Array, bytes.Offset + StartByte, result, 0, result.Length);

			//It is a little more complicated to grab a partial last byte
			if (result.Length == 1)
			{
				// Mask of the low BitLength bits, with a whole byte when BitLength is a multiple
				// of 8. For example, BitLength 3 gives 2^3-1 = 7 and BitLength 8 gives 255.
				int lastByteMask = (int)Math.Pow(2, BitLength % 8 > 0 ? BitLength%8 : 8)-1;
				// For example, StartBit 4 and BitLength 3 on 0x70 give (0x70 >> 4) & 7 = 7.
				result[0] = (byte)((bytes.Array[bytes.Offset + StartByte] >> StartBit) & lastByteMask);
			}

			return true;
		}

		public bool ReadBool(Byte[] bytes)
		{
			return ReadBool(new ArraySegment<Byte>(bytes));
		}

		public bool ReadBool(ArraySegment<Byte> bytes)
		{
			// A failed read yields 0, so a too-short buffer reads as false.
			return ReadInt32(bytes) > 0;
		}

		public int ReadInt32(Byte[] bytes)
		{
			return ReadInt32(new ArraySegment<Byte>(bytes));
		}

		public int ReadInt32(ArraySegment<Byte> bytes)
		{
			int result;
			// The success flag is ignored, so a failed or oversized read returns 0.
			TryReadFromBytes(bytes, out result);
			return result;
		}

		public Byte[] ReadByteArray(Byte[] bytes)
		{
			return ReadByteArray(new ArraySegment<Byte>(bytes));
		}

		public Byte[] ReadByteArray(ArraySegment<Byte> bytes)
		{
			Byte[] result;
			TryReadFromBytes(bytes, out result);
			return result;
		}

		public BitArray ReadBitArray(Byte[] bytes)
		{
			return ReadBitArray(new ArraySegment<Byte>(bytes));
		}

		public BitArray ReadBitArray(ArraySegment<Byte> bytes)
		{
			var buffer = ReadByteArray(bytes);

			// BitArray takes bit 0 from the least significant bit of its first byte, so reversing
			// makes bit 0 the low bit of the field's last byte. WriteToBytes(BitArray) reverses
			// back.
			Array.Reverse(buffer);
			return new BitArray(buffer);
		}

		public void WriteToBytes(bool value, Byte[] bytes)
		{
			// Only bit StartBit of StartByte is touched; BitLength is not used.
			var bitMask = (Byte)(1 << StartBit);

			// The bit is flipped only when it differs from value, so all other bits in the byte
			// are kept.
			if (((bytes[StartByte] & bitMask) > 0) != value)
				bytes[StartByte] ^= bitMask; //Make the bit different
		}

		public void WriteToBytes(int value, Byte[] bytes)
		{
			if (bytes.Length < MinimumByteArrayLength) throw new ArgumentOutOfRangeException($"Value: {value}, Byte array length: {bytes.Length}, Minimum array length: {MinimumByteArrayLength}");

			var byteLocation = StartByte;
			int bitPadding = 0;
			long bitMask = 0;

			// Mask of BitLength ones shifted up to StartBit, for example StartBit 2 and BitLength
			// 3 give 0x1C. bitPadding becomes the lowest set bit, which is StartBit, or 0 when
			// BitLength is 0.
			for (int i = 0; i < BitLength; i++) { bitMask |= (1L << (StartBit + i)); }
			for (var i = 0; i < 32; i++) { if (((bitMask >> i) & 1) > 0) { bitPadding = i; break; }  }
			
			// The mask's width picks how many bytes are written, 1 to 4. Each write keeps bits
			// outside the mask and ORs in the shifted value bytes, with the most significant byte
			// at StartByte.
			if (bitMask <= 0xFF)
			{
				bytes[byteLocation] = (byte)((bytes[byteLocation] & ~bitMask) | (value << bitPadding));
			}
			else if (bitMask <= 0xFFFF)
			{
				bytes[byteLocation]   = (byte)(bytes[byteLocation]   & ~((bitMask >> 8)  & 0xFF) | (((value >> 8)  & 0xFF) << bitPadding));
				bytes[byteLocation+1] = (byte)(bytes[byteLocation+1] & ~((bitMask >> 0)  & 0xFF) | (((value >> 0)  & 0xFF) << bitPadding));
			}
			else if (bitMask <= 0xFFFFFF)				
			{
				bytes[byteLocation] =   (byte)(bytes[byteLocation]   & ~((bitMask >> 16) & 0xFF) | (((value >> 16) & 0xFF) << bitPadding));
				bytes[byteLocation+1] = (byte)(bytes[byteLocation+1] & ~((bitMask >> 8)  & 0xFF) | (((value >> 8)  & 0xFF) << bitPadding));
				bytes[byteLocation+2] = (byte)(bytes[byteLocation+2] & ~((bitMask >> 0)  & 0xFF) | (((value >> 0)  & 0xFF) << bitPadding));
			}
			else
			{
				bytes[byteLocation] =   (byte)(bytes[byteLocation]   & ~((bitMask >> 24) & 0xFF) | (((value >> 24) & 0xFF) << bitPadding));
				bytes[byteLocation+1] = (byte)(bytes[byteLocation+1] & ~((bitMask >> 16) & 0xFF) | (((value >> 16) & 0xFF) << bitPadding));
				bytes[byteLocation+2] = (byte)(bytes[byteLocation+2] & ~((bitMask >> 8) & 0xFF)  | (((value >> 8)  & 0xFF) << bitPadding));
				bytes[byteLocation+3] = (byte)(bytes[byteLocation+3] & ~((bitMask >> 0) & 0xFF)  | (((value >> 0)  & 0xFF) << bitPadding));
			}
		}

		public void WriteToBytes(Byte[] value, Byte[] bytes)
		{
			// Copies BitLength/8 whole bytes, rounded down, to StartByte with no bit offset.
			Array.Copy(value, 0, bytes, StartByte, BitLength / 8);
		}

		public void WriteToBytes(BitArray bits, Byte[] bytes)
		{
			// Bits are only ORed in, so bits already set in the target stay set. The following
			// reverse of BitLength/8 bytes matches the byte order used by ReadBitArray.
			for (int i = 0; i < BitLength; i++)
			{
				if(bits[i])
					bytes[StartByte + i / 8] |= (byte)(1 << (i%8));
			}

			Array.Reverse(bytes, StartByte, BitLength/8);
		}

		public void WriteToBytes(RawSettingValue value, byte[] bytes)
		{
			// Fields of up to 32 bits go through the int writer and wider fields through the
			// BitArray writer.
			if (BitLength <= 32)
				WriteToBytes(value.GetValueAsInt(), bytes);
			else
				WriteToBytes(value.BitArrayValue, bytes);
		}
	}
}
