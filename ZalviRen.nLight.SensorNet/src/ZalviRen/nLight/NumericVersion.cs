using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalviRen.nLight
{
    /// <summary>
    /// A firmware version: dotted numbers ("1.2.3", "1.2.3.4"), a Z-number ("Z-015"), a plain
    /// number ("015") or a single letter ("D"). The text is kept as given in
    /// <see cref="RawVersion"/>; <see cref="Version"/> holds the numbers.
    ///
    /// The byte form is the 9-byte versions entry: the first three parts one byte each, every
    /// further part as 6 bytes (48 bits, big-endian). A version of fewer than four parts is
    /// padded to 9 bytes with the bytes 1, 2, 3, ...
    /// </summary>
    public class NumericVersion : IEquatable<NumericVersion>, IComparable<NumericVersion>, IComparable
    {
        private const string ZNumberToken = "Z-";
        private const int EntryLength = 9;
        private const int SingleByteParts = 3;
        private const int WidePartLength = 6;

        /// <summary>
        /// Parses <paramref name="version"/>. When <paramref name="strict"/> is false, parts that
        /// are not numbers read as 0 instead of throwing.
        /// </summary>
        public NumericVersion(string version, bool strict)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }

            RawVersion = version.Trim();
            Version = ParseParts(RawVersion, strict);
        }

        /// <summary>
        /// Reads a versions entry (see the class summary). Shorter inputs hold one part per byte.
        /// </summary>
        public NumericVersion(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            Version = bytes.Length >= EntryLength ? ReadEntry(bytes) : bytes.Select(b => (long)b).ToArray();
            RawVersion = string.Join(".", Version.Select(v => v.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The numeric parts, most significant first. Parts after the third are 48-bit.
        /// </summary>
        public long[] Version { get; private set; }

        /// <summary>
        /// The version text as parsed (a Z-number keeps its "Z-" token).
        /// </summary>
        public string RawVersion { get; private set; }

        public static NumericVersion Parse(string version)
        {
            return new NumericVersion(version, true);
        }

        /// <summary>
        /// True for digits optionally separated by dots, such as "015" or "1.2.3".
        /// </summary>
        public static bool IsFullyNumericFormat(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            return version.Split('.').All(p => p.Length > 0 && p.All(c => c >= '0' && c <= '9'));
        }

        /// <summary>
        /// The 9-byte versions entry.
        /// </summary>
        public byte[] GetBytes()
        {
            var bytes = new List<byte>();
            for (var i = 0; i < Version.Length; i++)
            {
                if (i < SingleByteParts)
                {
                    bytes.Add((byte)Version[i]);
                }
                else
                {
                    for (var b = WidePartLength - 1; b >= 0; b--)
                    {
                        bytes.Add((byte)(Version[i] >> (8 * b)));
                    }
                }
            }

            if (Version.Length <= SingleByteParts)
            {
                var padding = EntryLength - Version.Length;
                for (var i = 0; i < padding; i++)
                {
                    bytes.Add((byte)(i + 1));
                }
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// The single version byte of a 9-byte firmware number: a letter is its character
        /// ('A' to 'Y'); a number n is n + 89 for 1 to 166 and n - 167 for 167 to 230 (the
        /// Z-numbers).
        /// </summary>
        public byte GetTruncatedByteFormat()
        {
            if (IsLetter(RawVersion))
            {
                return (byte)char.ToUpperInvariant(RawVersion[0]);
            }

            var number = Version.Length > 0 ? Version[0] : 0;
            if (number >= 1 && number <= 166)
            {
                return (byte)(number + 89);
            }
            if (number >= 167 && number <= 230)
            {
                return (byte)(number - 167);
            }

            throw new InvalidOperationException(string.Format("Version {0} has no single-byte form", RawVersion));
        }

        public override string ToString()
        {
            return RawVersion;
        }

        #region Comparable

        /// <summary>
        /// Letter versions ('A' to 'Y') come before the Z-numbers and numbers that follow them.
        /// </summary>
        public int CompareTo(NumericVersion other)
        {
            if ((object)other == null)
            {
                return 1;
            }

            var kind = IsLetter(RawVersion).CompareTo(IsLetter(other.RawVersion));
            if (kind != 0)
            {
                return -kind;
            }

            var count = Math.Min(Version.Length, other.Version.Length);
            for (var i = 0; i < count; i++)
            {
                var result = Version[i].CompareTo(other.Version[i]);
                if (result != 0)
                {
                    return result;
                }
            }

            return Version.Length.CompareTo(other.Version.Length);
        }

        int IComparable.CompareTo(object obj)
        {
            return CompareTo(obj as NumericVersion);
        }

        public bool Equals(NumericVersion other)
        {
            return (object)other != null && CompareTo(other) == 0;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NumericVersion);
        }

        public override int GetHashCode()
        {
            var hash = Version.Length;
            foreach (var part in Version)
            {
                hash = (hash * 397) ^ part.GetHashCode();
            }
            return hash;
        }

        public static bool operator ==(NumericVersion a, NumericVersion b)
        {
            return (object)a == null ? (object)b == null : a.Equals(b);
        }

        public static bool operator !=(NumericVersion a, NumericVersion b)
        {
            return !(a == b);
        }

        public static bool operator <(NumericVersion a, NumericVersion b)
        {
            return Compare(a, b) < 0;
        }

        public static bool operator >(NumericVersion a, NumericVersion b)
        {
            return Compare(a, b) > 0;
        }

        public static bool operator <=(NumericVersion a, NumericVersion b)
        {
            return Compare(a, b) <= 0;
        }

        public static bool operator >=(NumericVersion a, NumericVersion b)
        {
            return Compare(a, b) >= 0;
        }

        /// <summary>
        /// Lets a version be compared with version text, e.g. <c>version &gt; "Z-014"</c>.
        /// </summary>
        public static implicit operator NumericVersion(string version)
        {
            return version == null ? null : Parse(version);
        }

        private static int Compare(NumericVersion a, NumericVersion b)
        {
            if ((object)a == null)
            {
                return (object)b == null ? 0 : -1;
            }
            return a.CompareTo(b);
        }

        #endregion Comparable

        private static bool IsLetter(string version)
        {
            return version.Length == 1 && char.IsLetter(version[0]);
        }

        private static long[] ParseParts(string version, bool strict)
        {
            if (IsLetter(version))
            {
                return new long[] { char.ToUpperInvariant(version[0]) };
            }

            var numeric = version.StartsWith(ZNumberToken, StringComparison.OrdinalIgnoreCase)
                ? version.Substring(ZNumberToken.Length)
                : version;

            var parts = numeric.Split('.');
            var result = new long[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                long value;
                if (!long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out value))
                {
                    if (strict)
                    {
                        throw new FormatException(string.Format("'{0}' is not a version", version));
                    }
                    value = 0;
                }
                result[i] = value;
            }
            return result;
        }

        /// <summary>
        /// A part count n below 4 shows as n bytes followed by the padding 1, 2, ... up to the
        /// ninth byte; otherwise the entry is three bytes and a 48-bit part.
        /// </summary>
        private static long[] ReadEntry(byte[] bytes)
        {
            for (var count = 0; count <= SingleByteParts; count++)
            {
                var padded = true;
                for (var i = count; i < EntryLength; i++)
                {
                    if (bytes[i] != (byte)(i - count + 1))
                    {
                        padded = false;
                        break;
                    }
                }

                if (padded)
                {
                    return bytes.Take(count).Select(b => (long)b).ToArray();
                }
            }

            var parts = new List<long>();
            for (var i = 0; i < SingleByteParts; i++)
            {
                parts.Add(bytes[i]);
            }
            for (var offset = SingleByteParts; offset + WidePartLength <= bytes.Length; offset += WidePartLength)
            {
                long wide = 0;
                for (var b = 0; b < WidePartLength; b++)
                {
                    wide = (wide << 8) | bytes[offset + b];
                }
                parts.Add(wide);
            }
            return parts.ToArray();
        }
    }
}
