using System;
using System.Linq;

namespace ZalviRen.nLight
{
    /// <summary>
    /// A visible-light-communication code: 7 binary symbols, one per byte. The codebook holds
    /// every 7-symbol word, 128 codes, so up to 128 fixtures can be told apart. Devices take the
    /// code as ASCII digits ('0'/'1'), see <see cref="ToAscii"/>.
    /// </summary>
    public class VlcId : IEquatable<VlcId>
    {
        public const int SymbolCount = 7;

        /// <summary>
        /// All codes, in binary counting order of their symbols (most significant first).
        /// </summary>
        public static readonly VlcId[] Codebook = BuildCodebook();

        private readonly byte[] _symbols;

        public VlcId(byte[] symbols)
        {
            if (symbols == null)
            {
                throw new ArgumentNullException("symbols");
            }
            _symbols = (byte[])symbols.Clone();
        }

        /// <summary>
        /// Returns the code with the 1-based number <paramref name="id"/> in the codebook.
        /// </summary>
        public static VlcId GetVlcIdById(int id)
        {
            if (id < 1 || id > Codebook.Length)
            {
                throw new ArgumentOutOfRangeException("id", id, string.Format("VLC id must be 1 to {0}", Codebook.Length));
            }
            return Codebook[id - 1];
        }

        public byte[] ToBytes()
        {
            return (byte[])_symbols.Clone();
        }

        /// <summary>
        /// The same code with each symbol value written as its ASCII digit; symbols already in
        /// ASCII stay as they are.
        /// </summary>
        public VlcId ToAscii()
        {
            return new VlcId(_symbols.Select(s => s < 10 ? (byte)('0' + s) : s).ToArray());
        }

        public bool Equals(VlcId other)
        {
            return (object)other != null && _symbols.SequenceEqual(other._symbols);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as VlcId);
        }

        public override int GetHashCode()
        {
            var hash = 17;
            foreach (var s in _symbols)
            {
                hash = (hash * 31) ^ s;
            }
            return hash;
        }

        public override string ToString()
        {
            return string.Concat(_symbols.Select(s => s < 10 ? (char)('0' + s) : (char)s));
        }

        private static VlcId[] BuildCodebook()
        {
            var count = 1 << SymbolCount;
            var codes = new VlcId[count];
            for (var word = 0; word < count; word++)
            {
                var symbols = new byte[SymbolCount];
                for (var i = 0; i < SymbolCount; i++)
                {
                    symbols[i] = (byte)((word >> (SymbolCount - 1 - i)) & 1);
                }
                codes[word] = new VlcId(symbols);
            }
            return codes;
        }
    }
}
