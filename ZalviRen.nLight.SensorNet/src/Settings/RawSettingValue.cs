/*
 * Holds a setting's raw value as a BitArray and compares it by its bits rather than by array
 * instance. Ordering, Equals, the == operators and the hash all depend on the bits. Ints and
 * BitArrays convert implicitly and are wrapped before comparing, so the int and BitArray overloads
 * reach CompareTo(RawSettingValue) and BitHelper.CompareBitArrays. Only values of at most 32 bits
 * can be read back as an int.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Wraps a setting's raw bits; ordering, Equals and the == operators compare bit content.
    /// </summary>
    public class RawSettingValue : IComparable<RawSettingValue>, IComparable<int>, IComparable<BitArray>, IEquatable<RawSettingValue>, IEquatable<BitArray>, IEquatable<int>
    {
        #region ctor

        /// <summary>
        /// The int becomes a 32-bit array in which index 0 is the value's lowest bit.
        /// </summary>
        public RawSettingValue(int value)
          : this(new BitArray(new[] { value }))
        {
        }

        public RawSettingValue(BitArray bitArrayValue)
        {
            BitArrayValue = bitArrayValue;
        }

        #endregion

        #region accessors

        public BitArray BitArrayValue { get; private set; }

        /// <summary>
        /// Counting through ICollection gives BitArray's Length, the number of bits.
        /// </summary>
        public int BitArrayLength { get { return ((ICollection)BitArrayValue).Count; } }

        public int GetValueAsInt()
        {
            return GetIntFromBitArray(BitArrayValue);
        }

        public override string ToString()
        {
            return BitArrayValue.Length <= 32 ? GetValueAsInt().ToString() : BitArrayValue.ToString();
        }

        public RawSettingValue Clone()
        {
            // The bits are copied into a new array, so changing the clone's bits leaves this value
            // unchanged.
            return new RawSettingValue(new BitArray(BitArrayValue));
        }

        #endregion

        #region implementation

        public int CompareTo(RawSettingValue other)
        {
            // The same array instance, including two nulls, compares equal without calling the
            // helper. Otherwise a null array sorts before any non-null one.
            if (ReferenceEquals(BitArrayValue, other.BitArrayValue))
                return 0;
            if (BitArrayValue == null)
                return -1;
            if (other.BitArrayValue == null)
                return 1;
            return BitHelper.CompareBitArrays(BitArrayValue, other.BitArrayValue);
        }

        public int CompareTo(int other)
        {
            // The int is wrapped as a 32-bit value, so the comparison runs on a 32-bit array
            // against this value's bits.
            return CompareTo(new RawSettingValue(other));
        }

        public int CompareTo(BitArray other)
        {
            return CompareTo(new RawSettingValue(other));
        }

        #endregion

        #region Equality Members

        public static bool operator ==(RawSettingValue a, RawSettingValue b)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;
            // Instances with equal bits in separate arrays are ==, matching Equals.
            return a.CompareTo(b) == 0;
        }

        public static bool operator !=(RawSettingValue a, RawSettingValue b)
        {
            return !(a == b);
        }

        public static bool operator ==(RawSettingValue a, int b)
        {
            return !ReferenceEquals(a, null) && a.GetValueAsInt() == b;
        }

        public static bool operator !=(RawSettingValue a, int b)
        {
            return !(a == b);
        }

        public static bool operator ==(RawSettingValue a, BitArray b)
        {
            return !ReferenceEquals(a, null) && a.CompareTo(b) == 0;
        }

        public static bool operator !=(RawSettingValue a, BitArray b)
        {
            return !(a == b);
        }

        public static implicit operator RawSettingValue(int i)
        {
            return new RawSettingValue(i);
        }

        public static implicit operator RawSettingValue(BitArray value)
        {
            return new RawSettingValue(value);
        }

        private bool Equals(RawSettingValue other)
        {
            return BitHelper.CompareBitArrays(BitArrayValue, other.BitArrayValue) == 0;
        }

        bool IEquatable<RawSettingValue>.Equals(RawSettingValue other)
        {
            return Equals(other);
        }

        public bool Equals(BitArray other)
        {
            return BitHelper.CompareBitArrays(BitArrayValue, other) == 0;
        }

        public bool Equals(int other)
        {
            // GetValueAsInt throws for arrays longer than 32 bits, and such a value is reported as
            // unequal instead.
            try
            {
                return GetValueAsInt() == other;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime types must match, so a subclass instance never equals a base
            // instance, even with the same bits.
            return obj.GetType() == GetType() && Equals((RawSettingValue)obj);
        }

        public override int GetHashCode()
        {
            // BitArray does not override GetHashCode, so the hash is built from the set bits.
            if (BitArrayValue == null)
                return 0;
            var hash = 0;
            // Each set bit mixes in its index, so bits 0 and 2 set give (0*31+0)*31+2 = 2. Clear
            // bits add nothing, so arrays that differ only in trailing zero bits hash alike.
            for (var i = 0; i < BitArrayValue.Length; i++)
                if (BitArrayValue[i])
                    hash = unchecked(hash * 31 + i);
            return hash;
        }

        #endregion

        #region helpers

        private static int GetIntFromBitArray(BitArray bitArray)
        {
            // Longer arrays cannot fit in one int.
            if (bitArray.Length > 32)
                throw new ArgumentException("Argument length shall be at most 32 bits.");

            // CopyTo packs index 0 into the lowest bit of the int. A shorter array leaves the high
            // bits zero, so bits 0 and 2 set give 5.
            var array = new int[1];
            ((ICollection)bitArray).CopyTo(array, 0);
            return array[0];
        }

        #endregion
    }
}
