/*
 * Stores an ID as validated hex text and bases ordering, equality and hashing on that text.
 * Subclasses pass a fixed byte length, so wrong-sized IDs throw at construction. Byte arrays are
 * converted to hex before the same checks.
 */
using System;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.Ids
{
	/// <summary>
	/// Base class for storing an immutable binary-data-based ID (like a DeviceId).
	/// </summary>
	public class ImmutableBinaryId : IComparable<ImmutableBinaryId>
	{
		protected readonly string IdString;

		protected ImmutableBinaryId(string id, int enforceByteLength = -1)
		{
			if (!BitHelper.IsHex(id))
				throw new ArgumentException("Not a valid hexadecimal value");

			if (enforceByteLength > 0)
			{
				// With a length of 2, "12AB" passes, while "12A" and "12AB34" throw.
				if (id.Length % 2 != 0 || id.Length / 2 != enforceByteLength)
					throw new ArgumentException(string.Format("Length of ID expected to be {0}, not {1}", enforceByteLength * 2, id.Length));
			}

			IdString = id;
		}

		protected ImmutableBinaryId(byte[] id, int enforceByteLength = -1) : this(BitHelper.BytesToHex(id), enforceByteLength) { }

		public override string ToString()
		{
			return IdString;
		}

		public byte[] ToBytes()
		{
			return BitHelper.HexToBytes(IdString);
		}

		public int CompareTo(ImmutableBinaryId other)
		{
			// Orders by ordinal comparison of the hex text; a null other throws because its
			// ToString is called.
			return string.Compare(ToString(), other.ToString(), StringComparison.Ordinal);
		}

		#region Operators

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			// The cast throws InvalidCastException when obj is not an ImmutableBinaryId.
			return Equals((ImmutableBinaryId)obj);
		}

		public bool Equals(ImmutableBinaryId other)
		{
			return (this == other);
		}

		public static bool operator ==(ImmutableBinaryId id1, ImmutableBinaryId id2)
		{
			if ((object)id1 == null)
			{
				return (object)id2 == null;
			}
			if (((object)id2) == null)
			{
				return (object)id1 == null;
			}

			// IDs of different subclasses never compare equal even with the same hex, so a GroupId
			// and a PanId of "12AB" differ, and a KludgyDeviceId never equals a DeviceId.
			if (id1.GetType() != id2.GetType())
			{
				return false;
			}

			// Equality compares the hex strings ordinally.
			return string.Equals(id1.IdString, id2.IdString, StringComparison.Ordinal);
		}

		public static bool operator !=(ImmutableBinaryId id1, ImmutableBinaryId id2)
		{
			return !(id1 == id2);
		}

		public override int GetHashCode()
		{
			return IdString.GetHashCode();
		}

		#endregion
	}
}
