/*
 * Holds a fixed four-byte info payload: two bytes of map length followed by a two-byte CRC. Both
 * constructors reject any other length. FromValues assembles the four bytes from the first two
 * bytes of each argument.
 */
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	/// <summary>
	/// Payload for PERSISTED_TRIGGER_EFFECTS_TABLE_CHUNK_INFO
	/// </summary>
	public class TriggerEffectChunkInfo : ImmutableBinaryChunk
	{
		public TriggerEffectChunkInfo(ImmutableBinaryChunk payload) : base(payload, 0, -1, false)
		{
			if (payload.Length != 4)
			{
				throw new ArgumentException("Incorrect payload length");
			}
		}

		public TriggerEffectChunkInfo(byte[] payloadBytes) : base(payloadBytes, true)
		{
			if (payloadBytes.Length != 4)
			{
				throw new ArgumentException("Incorrect payload length");
			}
		}

		public byte[] MapLength => GetBytes(0, 2);

		/// <summary>
		/// Reading the two bytes as four hex digits means the bytes 0x01 and 0x2C give 300.
		/// </summary>
		public int MapLengthAsInt
		{
			// convert each individual 4-bit number to a hex digit
			get { return Convert.ToInt32(BitHelper.BytesToHex(MapLength), 16); }
		}

		/// <summary>
		/// The CRC is read as an unsigned 16-bit value, so it always fits in an int as a
		/// non-negative number.
		/// </summary>
		public int Crc => EndianBitConverter.Big.ToUInt16(GetBytes(2, 2), 0);

		public static TriggerEffectChunkInfo FromValues(byte[] length, byte[] crc)
		{
			List<byte> waitForIt = new List<byte>();

			waitForIt.Add(length[0]);
			waitForIt.Add(length[1]);
			waitForIt.Add(crc[0]);
			waitForIt.Add(crc[1]);

			return new TriggerEffectChunkInfo(waitForIt.ToArray());
		}
	}
}
