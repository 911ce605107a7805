using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;


namespace ZalviRen.nLight.SensorNet.Packets.Metadata
{
    /// <summary>
    /// The payload of a <see cref="SensorNetPacket"/> containing metadata version information.
    /// </summary>
    public class VersionValuePayload : ImmutableBinaryChunk
    {
        /// <summary>
        /// Length of a version as it appears in a payload.
        /// </summary>
        public const int VersionValueLength = 9;

        /// <summary>
        /// Cache for already retrieved versions.
        /// </summary>
        private Dictionary<VersionType, NumericVersion> _versionsCache;

        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="ImmutableBinaryChunk(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing version information, starting with the SensorNet payload length.</param>
        public VersionValuePayload(byte[] payloadBytes) : base(payloadBytes, true) {}
        
        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="ImmutableBinaryChunk(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing version information, starting with the SensorNet payload length.</param>
        public VersionValuePayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true) {}

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="ImmutableBinaryChunk(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing version information, starting with the SensorNet payload length.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public VersionValuePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count, false) {}

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing version information, starting with the SensorNet payload length.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected VersionValuePayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {}

        #endregion

        #region Properties

        /// <summary>
        /// A value indicating whether or not this version value payload is empty.
        /// </summary>
        public bool IsEmpty
        {
            // Fewer than two bytes means there is no room for the length byte and the last-packet
            // flag, so no version entries can follow; exactly two bytes is not treated as empty
            // here even though it holds no entries.
            get
            {
                // Table 54 described only the individual version updates,
                // but the Metadata Version Value table seems more appropriate.
                // Count must be greater than 2, since the length is stored in the first byte, and
                // the last packet / not last packet (0x01/0x00) is stored int the second byte.
                return this.Length < 2;
            }
        }

        /// <summary>
        /// A value indicating whether or not this version value payload is malformed.
        /// </summary>
        public bool IsMalformed
        {
            // Parsing runs with exceptions enabled so that any FormatException marks the payload
            // as malformed; a payload that parses cleanly returns false.
            get
            {
                try
                {
                    // The cache is cleared first so the payload is always reparsed strictly, even
                    // if an earlier lenient GetValues call has already filled it.
                    this._versionsCache = null;
                    this.GetValues(ignoreFormatExceptions: false);

                    return false;
                }
                catch (FormatException)
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this metadata is for the last packet.
        /// </summary>
        public bool IsLastPacket { get { return this[2] != 0; } }

        #endregion

        #region Misc Methods

        /// <summary>
        /// A method for combining a payload that came before another payload. The existing payload
        /// is assumed to have a sequence value that's +1 larger than the new payload. This is important
        /// so they're put in the right order.
        /// </summary>
        /// <param name="existingPayload">The payload that's already being assembled by the caller.</param>
        /// <param name="newPayload">The new payload that came after the existing payload.</param>
        /// <returns>Returns a new payload containing the combined values.</returns>
        public static VersionValuePayload CombinePayloadSegments(VersionValuePayload existingPayload, VersionValuePayload newPayload)
        {
            // Remove the packet and frame/sequence numbers from the existing payload
            var bytes = new byte[newPayload.Length + existingPayload.Length - 3];
            // The new payload keeps its own header bytes, and the existing payload follows it with
            // its first three bytes skipped. For example, 10 and 8 bytes combine into 10 + 8 - 3 =
            // 15 bytes.
            Array.Copy(newPayload.GetBytes(), bytes, newPayload.Length);
            // This assumes the existing payload has at least three bytes; a shorter one gives a
            // negative length and the copy throws.
            Array.Copy(existingPayload.GetBytes().Skip(3).ToArray(), 0, bytes, newPayload.Length, existingPayload.Length - 3);

            return new VersionValuePayload(bytes);
        }

        /// <summary>
        /// This method returns a collection of versions this payload defines.
        /// </summary>
        /// <returns>A collection of versions this payload defines. The collection is keyed by the version keys.</returns>
        /// <exception cref="FormatException">Thrown when the payload is malformed and format exceptions are not ignored.</exception>
        public Dictionary<VersionType, NumericVersion> GetValues(bool ignoreFormatExceptions = true)
        {
            // The cache is filled on the first call whatever ignoreFormatExceptions was, so later
            // calls return the same dictionary even when a different flag is passed.
            if (this._versionsCache != null)
            {
                return this._versionsCache;
            }

            // For cases where asked to not throw exceptions
            var versions = new Dictionary<VersionType, NumericVersion>();

            if (this.IsEmpty)
            {
                return versions;
            }

            try
            {
                // The two header bytes, length and last-packet flag, are skipped so the parser
                // sees only key/value entries.
                var valueBuffer = new ArraySegment<byte>(this.Segment.Array, this.Segment.Offset + 2, this.Segment.Count - 2);

                // A repeated key overwrites the earlier entry, so the last occurrence wins.
                KeyValueParser.Versions.Parse(valueBuffer, (key, value) => versions[(VersionType)key] = new NumericVersion(value));
            }
            catch (FormatException)
            {
                // In lenient mode the entries parsed before the bad data are kept and cached.
                if (!ignoreFormatExceptions)
                {
                    throw;
                }
            }

            // Return whatever we have (empty list if the length was too small, or what was captured before the malformed data)
            this._versionsCache = versions;

            return versions;
        }

        /// <summary>
        /// This method returns the value of a specified version type defined in this metadata packet.
        /// </summary>
        /// <param name="type">The type of version to return.</param>
        /// <returns>The value of the specified version or an empty string if not defined.</returns>
        public string GetValue(VersionType type)
        {
            // Get all the values and break it down
            var versions = this.GetValues();

            // A missing version type gives an empty string rather than null or an exception.
            return versions.ContainsKey(type) ? versions[type].ToString() : "";
        }

        /// <summary>
        /// This method creates a new <see cref="VersionValuePayload"/> from the specified values.
        /// </summary>
        /// <param name="values">The values to use when constructing the payload.</param>
        /// <param name="useAllKeys">Whether version types without a value are added with zeroed bytes.</param>
        /// <returns>A new payload containing the specified values.</returns>
        public static VersionValuePayload FromValues(Dictionary<VersionType, NumericVersion> values, bool useAllKeys = true)
        {
            // The header is fixed at 0x9B (155) with the flag 0x00, whatever number of keys is
            // actually written.
            var defaultPayloadLength = "9B00".HexToBytes();  // Length = 155 bytes, not last packet
            var defaultArray = "000000".HexToBytes();
            var defaultArrayTwelve = "000000000000".HexToBytes();
            // Keys are written in enum declaration order, and Invalid is never emitted.
            var fullKeyList = Enum.GetValues(typeof(VersionType)).Cast<VersionType>().Except(new[] { VersionType.Invalid }).ToList();

            // Start the list with the packet length and first / last packet identifier (1 byte / 1 byte)
            var list = new List<byte>();
            list.AddRange(defaultPayloadLength);

            // Enumerate the key list so they're in ascending order.
            foreach (var key in fullKeyList)
            {
                if (values.ContainsKey(key))
                {
                    // Add the key as a byte
                    list.Add((byte)key);

                    // Get the version associated with this key
                    var value = values[key].Version;

                    // Count the padding bytes needed for a Major.Minor.Revision version number
                    var versionTruncatedZeroes = 0;
                    // Versions with fewer than four parts get padding bytes so the entry reaches
                    // its fixed size. For a three-part version, 9 - 3 = 6 padding bytes are added.
                    if (value.Length < 4)
                    {
                        versionTruncatedZeroes = 9 - value.Length;
                    }

                    // Add the value a byte at a time, ignoring the two most significant bytes of each number
                    var valueIndex = 0;
                    foreach (var valuePart in value)
                    {
                        // The first three parts are written as one byte each, with the high bits
                        // dropped, so 257 is written as 1.
                        if (valueIndex < 3)
                        {
                            // Turns out that the version number is an int, so we had an upper byte to ignore - we can just cast handling overflow
                            list.Add((byte)valuePart);
                        }
                        else
                        {
                            // This must be a 48 bit version number, and we should skip the two most significant bytes
                            var valuePartBytes = new BigEndianBitConverter().GetBytes(valuePart);
                            // Parts after the third take the big-endian bytes with the top two
                            // removed, which gives 6 bytes for a 64-bit value.
                            list.AddRange(valuePartBytes.Skip(2));
                        }
                        valueIndex++;
                    }

                    // Add in the padding bytes for values with truncated bytes
                    for (var i = 0; i < versionTruncatedZeroes; i++)
                    {
                        // The padding bytes are the numbers 1, 2, 3 and so on, not zeros.
                        list.Add((byte) (i + 1));
                    }
                }
                else if (useAllKeys)
                {
                    // A key with no value is written as the key followed by 3 + 6 zero bytes,
                    // making 10 bytes in all.
                    list.Add((byte)key);
                    list.AddRange(defaultArray);
                    list.AddRange(defaultArrayTwelve);
                }
            }


            return new VersionValuePayload(list.ToArray());
        }

        #endregion
    }
}
