/*
 * Reads key-value health payloads whose first byte is a format version. GetValues runs the shared
 * health key-value parser over the segment and expands each key into every health field mapped to
 * that identifier, so one key may yield several values or none. Payloads under two bytes, or with
 * a version above MaxKnownFormatVersion, give an empty list. IsMalformed reports whether a strict
 * parse throws a FormatException.
 */
using System;
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.KeyValueHealth;
using ZalviRen.Utils.Bits;



namespace ZalviRen.nLight.SensorNet.Packets
{
    public class KeyValueHealthPayload : ImmutableBinaryChunk
    {
        public const int MaxKnownFormatVersion = 2;

        public KeyValueHealthPayload(byte[] payloadBytes)
            : base(payloadBytes, true) { }
        public KeyValueHealthPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment, true) { }
        public KeyValueHealthPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count, false) { }
        protected KeyValueHealthPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource) { }


        /// <summary>
        /// A lone version byte with no data counts as empty.
        /// </summary>
        public bool IsEmpty { get { return Length < 2; } }
        /// <summary>
        /// Skips the leading format-version byte.
        /// </summary>
        public byte[] GetPayload() { return GetBytes(1); }
        /// <summary>
        /// A full strict parse runs on every read. Empty and future-format payloads return before
        /// parsing, so they never count as malformed.
        /// </summary>
        public bool IsMalformed { get { try { GetValues(false); } catch (FormatException) { return true; } return false; } }
        public int FormatVersion { get { return IsEmpty ? -1 : this[0]; } }
        public bool IsFutureFormat { get { return FormatVersion > MaxKnownFormatVersion; } }

        public List<HealthValue> GetValues(bool ignoreFormatExceptions = true)
        {
            var health = new List<HealthValue>();
            if (IsEmpty || IsFutureFormat) { return health; }

            try
            {
                // The whole segment, including the version byte, is handed to the parser. The
                // callback appends to the list as each pair is decoded.
                KeyValueParser.Health.Parse(Segment, 
                    (key, value) =>
                        {
                            foreach (var field in HealthHelper.GetFields((HealthIdentifier) key))
                            {
                                health.Add(new HealthValue(field, value));
                            }
                        }
                    );
            }
            catch (FormatException)
            {
                // When exceptions are ignored, values added before the bad entry stay in the
                // returned list.
                if (!ignoreFormatExceptions) { throw; }
            }

            return health;
        }

    }
}
