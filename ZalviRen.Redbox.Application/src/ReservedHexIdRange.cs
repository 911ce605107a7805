using System;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Iteration;

namespace ZalviRen.Redbox.Application
{
    /// <summary>
    /// Represents a range of sequential (little-endian) ids as provided by the server, so that local indices are consistent with the existing addresses on the cloud. 
    /// </summary>
    public class ReservedHexIdRange
    {
        /// <summary>
        /// Starting address of the reservation, provided by the cloud.
        /// </summary>
        public uint Start { get; private set; }
        /// <summary>
        /// Marks the end of the reservation, provided by the cloud.
        /// </summary>
        public uint Stop { get; private set; }

        /// <summary>
        /// Default start address for Redbox, n-Sight
        /// </summary>
        public static readonly nLight.Ids.NetworkAddress DefaultReservedRangeStart = new nLight.Ids.NetworkAddress("F000");

        /// <summary>
        /// Fixes how many low-order bytes UintToHex emits. It is set after Start and Stop are
        /// parsed.
        /// </summary>
        private int _byteLength;

        /// <summary>
        /// The hex-value printed as a string. i.e. {0x0F00} -> "0F00"
        /// </summary>
        public string StartAsString => UintToHex(Start);

        /// <summary>
        /// The hex-value printed as a string. i.e. {0x0F00} -> "0F00"
        /// </summary>
        public string StopAsString => UintToHex(Stop);

        /// <summary>
        /// A ranges of addresses with a fixed byte length. 
        /// The addresses will be internally stored as inverted little-endian addresses.  That is, an 
        /// address given as "2429" with a byte size of 2, will be stored as "2924"
        /// </summary>
        /// <param name="start">String rep of an inverted little endian hex int representing the beginning of the range. Little-endian because the cloud provides sequential addresses in little-endian.</param>
        /// <param name="stop">String rep of an inverted little endian hex int representing the exclusive end of the range. Little-endian because the cloud provides sequential addresses in little-endian.</param>
        /// <param name="byteLength">Byte-length of each address in the range.</param>
        public ReservedHexIdRange(string start, string stop, int byteLength = 2)
        {
            // Both ends must have the same width. This rule is checked first.
            if (start.Length != stop.Length)
            {
                throw new ArgumentException("start and stop must have the same length");
            }

            // The text must be whole bytes and exactly byteLength bytes. For example, "F000"
            // passes only with byteLength 2.
            if (start.Length % 2 != 0 || (start.Length / 2) != byteLength)
            {
                throw new ArgumentException($"IDs must have a byte length of {byteLength}");
            }

            // Only values above 4 are rejected, so 4 itself is allowed, since that is the full
            // width of a uint.
            if (byteLength > 4)
            {
                throw new ArgumentException("byteLength must be less than 4");
            }

            Start = HexToUint(start);
            Stop = HexToUint(stop);

            _byteLength = byteLength;
        }

        /// <summary>
        /// Number of available ids.
        /// </summary>
        public int Count()
        {
            // An inverted range counts as empty rather than wrapping around on the unsigned
            // subtraction.
            if (Stop < Start)
            {
                return 0;
            }

            // Stop is exclusive. For example, Start 0x10 and Stop 0x14 give 4 ids.
            return (int) (Stop - Start);
        }

        /// <summary>
        /// Converts an integer to a hexadecimal string, serializable as a little-endian hexadecimal string of the pre-defined byte length. 
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        private string UintToHex(uint i)
        {
            // Keeps only the last 2 × _byteLength hex characters, so a 2-byte range prints four
            // characters.
            var hex = BitHelper.BytesToHex(BitHelper.UInt32ToBytes(i));
            return hex.Slice(-2 * _byteLength, hex.Length);
        }

        /// <summary>
        /// The parsed text goes through the same BitHelper byte order that UintToHex uses, so the
        /// two conversions round-trip.
        /// </summary>
        private uint HexToUint(string hex) => BitHelper.BytesToUInt32(BitHelper.HexToBytes(hex));

        /// <summary>
        /// Returns the start address of the reservation as a little endian hexadecimal1 string representation, up to the defined _byteLength
        /// Then iterates the start address.  
        /// </summary>
        public string ReserveNext()
        {
            // Once Start reaches Stop, the range is exhausted, and a call here throws instead of
            // handing out an id beyond the reservation.
            if (Start >= Stop)
                throw new IndexOutOfRangeException("No addresses remaining");

            var addr = UintToHex(Start);
            // Consumes the id. Because Start moves forward, Count, StartAsString and ToString all
            // reflect only the ids still unused.
            Start++;
            return addr;
        }

        /// <summary>
        /// The current range in sequential form. Does not include unreserved addresses. 
        /// </summary>
        /// <returns>The memory range as a concatenated string</returns>
        public override string ToString()
        {
            // Prints as "start:stop" in the same hex form the constructor parses, so FromString
            // can rebuild the range.
            var rangeStart = this.UintToHex(Start);
            var rangeEnd = this.UintToHex(Stop);
            
            return rangeStart + ":" + rangeEnd;
        }

        /// <summary>
        /// Converts the range produced by "ToString" to a reserved range with the default byte length of 2. 
        /// </summary>
        public static ReservedHexIdRange FromString(string input)
        {
            // Null or empty text yields an empty 2-byte range, with Count 0.
            if (string.IsNullOrEmpty(input))
            {
                return new ReservedHexIdRange("0000", "0000");
            }

            // The input must contain a colon. Without one, parts[1] throws
            // IndexOutOfRangeException. Anything after a second colon is ignored.
            var parts = input.Split(':');

            return new ReservedHexIdRange(parts[0], parts[1]);
        }
    }
}
