/*
 * Immutable wrapper around a hex string, used as the base for fixed-size binary identifiers. The
 * constructors check the hex and an optional exact byte length. The byte-array constructor
 * converts to hex first, so both paths share the same checks. Equality, hashing and ordering all
 * work on the stored string.
 */
using System;
using ZalviRen.Utils.Bits;

namespace ZalviRen.WRC.Core.Base
{
    public abstract class ImmutableBinary : IComparable<ImmutableBinary>
    {
        protected readonly string ContentString;

        protected ImmutableBinary(string hexValue, int enforceByteLength = -1)
        {
            if (!BitHelper.IsHex(hexValue)) throw new ArgumentException("Not a valid hexadecimal value");

            // A positive enforceByteLength requires exactly twice that many hex digits: with 2,
            // "0A1B" passes and "A1B" fails.
            if (enforceByteLength > 0)
                if (hexValue.Length % 2 != 0 || hexValue.Length / 2 != enforceByteLength)
                    throw new ArgumentException(
                        $"Length is expected to be {enforceByteLength * 2}, not {hexValue.Length}");

            // Stored as given, with no case change, so "ab" and "AB" differ under the ordinal
            // comparisons.
            ContentString = hexValue;
        }

        protected ImmutableBinary(byte[] id, int enforceByteLength = -1) : this(BitHelper.BytesToHex(id),
            enforceByteLength)
        {
        }

        public override string ToString() => ContentString;

        public byte[] ToBytes() => BitHelper.HexToBytes(ContentString);

        public int CompareTo(ImmutableBinary other) => string.Compare(ToString(), other.ToString(), StringComparison.Ordinal);

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            return Equals((ImmutableBinary) obj);
        }

        public bool Equals(ImmutableBinary other) => this == other;

        public static bool operator ==(ImmutableBinary id1, ImmutableBinary id2)
        {
            if (ReferenceEquals(id1, null)) return ReferenceEquals(id2, null);
            if (ReferenceEquals(id2, null)) return ReferenceEquals(id1, null);
            if (id1.GetType() != id2.GetType()) return false;

            // Compares the hex strings ordinally, and the type must
            // match exactly.
            return string.Equals(id1.ContentString, id2.ContentString, StringComparison.Ordinal);
        }

        public static bool operator !=(ImmutableBinary id1, ImmutableBinary id2) => !(id1 == id2);

        /// <summary>
        /// Hashes only the string, which keeps it consistent with ==, because equal objects always
        /// share the same string.
        /// </summary>
        public override int GetHashCode() => ContentString.GetHashCode();
    }
}
