/*
 * Holds a scene as a header followed by lines and converts it to and from bytes. GetBytes writes
 * the header and then each line back to back, and BinaryLength sums their lengths. GetCrc16 runs
 * BitHelper.CalcCrc16 with 0x8005 over those bytes, optionally skipping the header. FromBytes
 * reads the header, then one line after another until the segment is used up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Scenes
{
    public class SceneFile
    {
        public SceneFileHeader Header { get; set; }
        public List<SceneLine> Lines { get; set; }

        public SceneFile(SceneFileHeader header, IEnumerable<SceneLine> lines ) : this(header, new List<SceneLine>(lines)) { }
        public SceneFile(SceneFileHeader header, List<SceneLine> lines)
        {
            Header = header;
            // A null list becomes an empty one.
            Lines = lines ?? new List<SceneLine>();
        }

        /// <summary>
        /// Needs at least one line, because the scene type comes from lines[0]. The expiration is
        /// always Never.
        /// </summary>
        public SceneFile(int version, string label, List<SceneLine> lines)
            : this(SceneFileHeader.FromValues(version, label, lines.GetSceneType(), SceneExpirationTime.Never), lines) { }

        public int FormatVersion { get { return Header.FormatVersion; } }
        public SceneType SceneType { get { return Header.SceneType; } }
        public SceneExpirationTime ExpirationTime { get { return Header.ExpirationTime; } }
        public string GetSceneLabel() { return Header.GetSceneLabel(); }

        /// <summary>
        /// Example: a 23-byte header plus lines of 8 and 22 bytes gives 53.
        /// </summary>
        public int BinaryLength { get { return Header.Length + CollectionHelper.FoldLeft(0, Lines, (total, line) => total + line.Length); } }

        public byte[] GetBytes()
        {
            var buffer = new byte[BinaryLength];
            var count = 0;
            Header.CopyTo(buffer, count);
            count += Header.Length;
            foreach (var line in Lines)
            {
                line.CopyTo(buffer, count);
                count += line.Length;
            }
            return buffer;
        }

        public int GetCrc16(bool includingHeader = true)
        {
            var bytes = GetBytes();
            // Without the header, only the line bytes from Header.Length onward are covered.
            var headerOffset = includingHeader ? 0 : Header.Length;

            return BitHelper.CalcCrc16(new ArraySegment<byte>(bytes, headerOffset, bytes.Length - headerOffset), (ushort)0x8005);
        }

        public static SceneFile FromBytes(byte[] bytes)
        {
            return FromBytes(new ArraySegment<byte>(bytes));
        }

        public static SceneFile FromBytes(ArraySegment<byte> bytes)
        {
            var array = bytes.Array;
            var index = 0;
            
            // The header takes only its fixed 23 bytes from the front of the segment.
            var header = new SceneFileHeader(bytes);
            index += header.Length;
            var lines = new List<SceneLine>();
            while (index < bytes.Count)
            {
                // Each line sizes itself from its own value-length byte, which moves index to the
                // start of the next line.
                var line = new SceneLine(array, bytes.Offset + index);
                index += line.Length;
                lines.Add(line);
            }


            return new SceneFile(header, lines);
        }
    }
}
