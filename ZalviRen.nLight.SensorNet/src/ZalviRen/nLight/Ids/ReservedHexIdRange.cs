/*
 * Tracks a half-open range of numeric IDs parsed from hex strings and hands them out one at a time
 * as hex. Start moves forward with each reservation, so Count and ToString describe only the IDs
 * that remain.
 */
using System;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Iteration;

namespace ZalviRen.nLight.Ids
{
    public class ReservedHexIdRange
    {
        [CLSCompliant(false)]
        public uint Start { get; private set; }

        [CLSCompliant(false)]
        public uint Stop { get; private set; }

        private int _byteLength;

        public ReservedHexIdRange(string start, string stop, int byteLength = 2)
        {
            if (start.Length != stop.Length)
                throw new ArgumentException("start and stop must have the same length");
            // With the default byteLength of 2, both strings must be exactly four hex characters
            // long.
            if (start.Length % 2 != 0 || start.Length/2 != byteLength)
                throw new ArgumentException(string.Format("IDs must have a byte length of {0}", byteLength));
            if (byteLength > 4)
                throw new ArgumentException("byteLength must be less than 4");

            Start = HexToUint(start);
            Stop = HexToUint(stop);
            _byteLength = byteLength;
        }

        public int Count()
        {
            // Stop itself is never handed out: a range from 10 to 13 counts 3 and yields 10, 11
            // and 12.
            return (int) (Stop - Start);
        }

        private string UintToHex(uint i)
        {
            var s = BitHelper.BytesToHex(BitHelper.UInt32ToBytes(i));
            return s.Slice(-2*_byteLength, s.Length, 1);
        }

        private uint HexToUint(string hex)
        {
            return BitHelper.BytesToUInt32(BitHelper.HexToBytes(hex));
        }

        public string ReserveNext()
        {
            // Running out is signalled with IndexOutOfRangeException, which ReservedHexIdSet
            // catches so it can move on to its next range.
            if (Start >= Stop)
                throw new IndexOutOfRangeException("No addresses remaining");

            var s = UintToHex(Start);
            Start++;
            return s;
        }

        public override string ToString()
        {
            var start = UintToHex(Start);
            var stop = UintToHex(Stop);
            return start + ":" + stop;
        }

        public static ReservedHexIdRange FromString(string input)
        {
            // A null or empty input gives a range with equal start and stop, so Count is 0 and
            // ReserveNext throws at once.
            if (String.IsNullOrEmpty(input))
                return new ReservedHexIdRange("0000", "0000");

            var s = input.Split(':');
            return new ReservedHexIdRange(s[0], s[1]);
        }
    }
}
