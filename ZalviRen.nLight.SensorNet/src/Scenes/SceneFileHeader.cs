/*
 * The fixed 23-byte scene header: byte 0 is the format version, bytes 1–20 a UTF-8 label padded
 * with spaces or ended by a zero, byte 21 the scene type, byte 22 the expiration time. Every
 * constructor reaches Initialize, so a version above MaxKnownFormatVersion throws on creation.
 * FromValues builds the bytes from values, and the getters decode each field on demand.
 */
using System;
using System.Text;

using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Scenes
{
    public class SceneFileHeader : ImmutableBinaryChunk
    {
        private const int HeaderLength = 23;
        private const int MaxLabelLength = 20;
        private const int MaxKnownFormatVersion = 2;

        public SceneFileHeader(byte[] headerBytes)
            : this(headerBytes, true) { }

        public SceneFileHeader(ArraySegment<byte> headerSegment)
            : this(ImmutableBinaryChunk.Freeze(headerSegment, HeaderLength)) { }

        public SceneFileHeader(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count, false)
        {
            Initialize();
        }

        protected SceneFileHeader(byte[] headerBytes, bool untrustedInputSource)
            : base(headerBytes, untrustedInputSource)
        {
            Initialize();
        }

        private void Initialize()
        {
            // Versions 0 through 2 are accepted, and anything higher throws FormatException.
            if (FormatVersion < 0 || FormatVersion > MaxKnownFormatVersion)
                throw new FormatException("Unsupported scene format");
        }

        public int FormatVersion { get { return this[0]; } }
        public SceneType SceneType { get { return (SceneType)this[21]; } }
        public SceneExpirationTime ExpirationTime
        {
            get
            {
                var value = (SceneExpirationTime)this[22];
                // Undefined expiration bytes read as Never.
                return Enum.IsDefined(typeof (SceneExpirationTime), value) ? value : SceneExpirationTime.Never;
            }
        }

        /// <summary>
        /// Scans up to 20 bytes from byte 1 for a zero and stops there, or takes all 20 if none is
        /// found. Trimming then removes FromValues' space padding, so "Lobby" plus 15 spaces reads
        /// back as "Lobby".
        /// </summary>
        public string GetSceneLabel()
        {
            var index = Segment.Offset + 1;
            var i = CollectionHelper.IndexOf(Segment.Array, (byte)0, index, MaxLabelLength);
            var length = i < 0 ? MaxLabelLength : i - index;
            return Encoding.UTF8.GetString(Segment.Array, index, length).Trim();
        }


        public static SceneFileHeader FromValues(
            int formatVersion,
            string label,
            SceneType type,
            SceneExpirationTime expirationTime)
        {
            var headerBytes = new byte[HeaderLength];
            headerBytes[0] = (byte) formatVersion;
            // Labels are cut or space-padded to 20 UTF-8 bytes, without splitting a character.
            var totalLabel = label.Length > MaxLabelLength ? label.Substring(0, MaxLabelLength) : label;
            // Drops the last character until the label fits 20 bytes and does not end on a high
            // surrogate. Example: 19 ASCII letters plus "é" is 21 bytes, so "é" is dropped,
            // leaving 19 bytes.
            while (Encoding.UTF8.GetByteCount(totalLabel) > MaxLabelLength
                   || (totalLabel.Length > 0 && char.IsHighSurrogate(totalLabel[totalLabel.Length - 1])))
                totalLabel = totalLabel.Substring(0, totalLabel.Length - 1);
            // Pads by the byte shortfall with one-byte spaces, so the label fills exactly 20
            // bytes. "Lobby" (5 bytes) gets 15 spaces.
            totalLabel = totalLabel.PadRight(totalLabel.Length + MaxLabelLength - Encoding.UTF8.GetByteCount(totalLabel), ' ');
            Encoding.UTF8.GetBytes(totalLabel, 0, totalLabel.Length, headerBytes, 1);
            headerBytes[21] = (byte)type;
            headerBytes[22] = (byte)expirationTime;

            // The constructor runs the version check, so an unsupported formatVersion throws here.
            return new SceneFileHeader(headerBytes, false);
        }
    }
}
