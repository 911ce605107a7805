/*
 * Holds the serialized trigger/effect table as a sequence of entries, each a length byte followed
 * by that many association bytes. FromValues writes this form from a collection and pads it to an
 * even length. GetValues parses it back into a capacity-checked collection. IsValid runs that
 * parse plus each entry's effects parse and returns false instead of throwing, and ChunkCount and
 * GetChunk split the bytes into 32-byte pieces for chunked transfer.
 */
using ZalviRen.nLight.SensorNet.Packets;
using System;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public class TriggerEffectTable : ImmutableBinaryChunk
	{
		public const int ChunkSize = 32;  // 32 bytes
		public const int CapacityByteMultiplier = 32;
		/// <summary>
		/// 32 times 64 gives 2048 bytes.
		/// </summary>
		public const int TableSize = CapacityByteMultiplier * 64;

		public TriggerEffectTable(byte[] payloadBytes) : base(payloadBytes, true) { }

		public bool IsValid(int capacity)
		{
			TriggerEffectCollection associations;
			try
			{
				associations = GetValues(capacity);
			}
			catch (ArgumentException)
			{
				return false;
			}
			catch (FormatException)
			{
				return false;
			}

			foreach (TriggerEffectAssociation association in associations)
			{
				try
				{
					association.Effects.GetValues();
				}
				catch (ArgumentException)
				{
					return false;
				}
				catch (FormatException)
				{
					return false;
				}
			}
			return true;
		}

		public TriggerEffectCollection GetValues(int capacity, string deviceId = null)
		{
			TriggerEffectCollection associations = new TriggerEffectCollection(capacity);

			byte[] table = GetBytes(0, -1);

			int i = 0;
			while (i < table.Length)
			{
				int associationSizeWithoutCapacity = table[i];
				i++;
				// A zero length byte is skipped, which is how the padding byte added by FromValues
				// is read back.
				if (associationSizeWithoutCapacity != 0)
				{
					// An entry whose declared length runs past the end of the table is rejected
					// rather than read short.
					if (i + associationSizeWithoutCapacity > table.Length)
					{
						throw new ArgumentException("Length byte exceeds table length", deviceId);
					}

					byte[] associationBytes = new byte[associationSizeWithoutCapacity];
					Array.Copy(table, i, associationBytes, 0, associationSizeWithoutCapacity);

					if (!associations.Add(TriggerEffectAssociation.FromBytes(associationBytes)))
					{
						throw new ArgumentException("Bytes exceed TriggerEffectCollection capacity", deviceId);
					}

					i += associationSizeWithoutCapacity;
				}
			}
			return associations;
		}

		public static TriggerEffectTable FromValues(TriggerEffectCollection collection)
		{
			int length = collection.TotalByteCount();
			// An odd total gets one trailing zero byte, so a 13-byte total becomes 14.
			if (length % 2 != 0)
			{
				length++;
			}
			byte[] payloadBytes = new byte[length];
			int i = 0;
			foreach (TriggerEffectAssociation association in collection)
			{
				payloadBytes[i] = (byte)association.Length;
				i++;

				association.GetBytes(0, -1).CopyTo(payloadBytes, i);
				i += association.Length;
			}
			return new TriggerEffectTable(payloadBytes);
		}

		/// <summary>
		/// For chunked reading
		/// </summary>
		public int ChunkCount
		{
			get
			{
				// Rounds up: a 70-byte table has 2 full chunks plus a partial one, giving 3.
				bool hasPartialChunk = Length % ChunkSize > 0;
				return Length / ChunkSize + (hasPartialChunk ? 1 : 0);
			}
		}

		/// <summary>
		/// For chunked reading
		/// </summary>
		public byte[] GetChunk(int index)
		{
			if (index > ChunkCount - 1)
			{
				throw new ArgumentException("Chunk does not exist in table");
			}

			// Index 2 starts at byte 64.
			int start = index * ChunkSize;
			int bytesLeft = GetBoundAdjustedByteCount(Length, start, ChunkSize);
			// Round odd numbers up to the nearest even number
			if (bytesLeft % 2 != 0)
			{
				bytesLeft++;
			}
			byte[] chunk = new byte[bytesLeft];
			CopyBytes(start, chunk, 0, ChunkSize);

			return chunk;
		}
	}
}
