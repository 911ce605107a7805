/*
 * One scene entry: byte 0 is the scene type, byte 1 the value length, bytes 2–5 the destination
 * ID, then the value. Constructors size the line as 6 plus the value-length byte. Accessors decode
 * the value as a settings payload, a profile ID, local preset atoms or a global preset atom. The
 * static builders produce each kind with its matching scene type. SceneLineListExtensions reports
 * the type of a list's first line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Scenes
{
    public class SceneLine : ImmutableBinaryChunk
    {
        private const int LineHeaderLength = 6;
        public const int MaximumLocalPresetAtoms = 9;

        /// <summary>
        /// A value-length byte of 4 makes a 10-byte line.
        /// </summary>
        public SceneLine(byte[] lineBytes, int offset = 0)
            : this(new ArraySegment<byte>(lineBytes, offset, GetLineLength(lineBytes, offset))) { } 
        
        /// <summary>
        /// The declared length is read from the segment's underlying array at its offset and handed
        /// to the base Trim.
        /// </summary>
        public SceneLine(ArraySegment<byte> lineSegment)
            : base(Trim(lineSegment), true) { }

        protected SceneLine(byte[] lineBytes, bool untrustedInputSource)
                        : base(lineBytes, untrustedInputSource) { }

        public SceneLine(ImmutableBinaryChunk chunk, int offset = 0)
            : base (chunk, offset, GetLineLength(chunk, offset), false) { }

        /// <summary>
        /// Reads only the second byte, so the bytes at offset and offset + 1 must exist.
        /// </summary>
        private static int GetLineLength(IList<byte> bytes, int offset)
        {
            var valueLength = bytes[offset + 1];
            return LineHeaderLength + valueLength;
        }

        private static ArraySegment<byte> Trim(ArraySegment<byte> segment)
        {
            var length = GetLineLength(segment.Array, segment.Offset);
            return Trim(segment, length);
        }

        /// <summary>
        /// Empty chunks read as Disabled.
        /// </summary>
        public SceneType Type { get { return Length <= 0 ? SceneType.Disabled : (SceneType)this[0]; } }
        /// <summary>
        /// A line with no value bytes (6 bytes or fewer) reports an empty destination.
        /// </summary>
        public string DestinationID { get { return Length <= LineHeaderLength ? string.Empty : GetHex(2, 4); } }
        /// <summary>
        /// Chunks shorter than two bytes report a value length of 0.
        /// </summary>
        public int ValueLength { get { return Length <= 1 ? 0 : this[1]; } }

        /// <summary>
        /// A settings view over the value bytes that follow the 6-byte line header.
        /// </summary>
        public SettingsPayload GetSettingsPayload()
        {
            return new SettingsPayload(DataFieldNamespace.StandardSettings, this, LineHeaderLength, ValueLength);
        }

        /// <summary>
        /// The first two value bytes, read big-endian.
        /// </summary>
        public int GetLegacyProfileID()
        {
            return BitHelper.BigEndian.ToUInt16(GetBytes(LineHeaderLength), 0);
        }

        /// <summary>
        /// Reads the value bytes as a big-endian Guid through BitHelper.
        /// </summary>
        public Guid GetProfileID()
        {
            return BitHelper.BigEndian.ToGuid(GetBytes(LineHeaderLength));
        }

        public List<LocalPresetAtom> GetLocalPresetAtoms()
        {
            var atoms = new List<LocalPresetAtom>();
            for (var i = 0; i < ValueLength; i += 2)
            {
                // Atoms are byte pairs, and the stored channel byte is the channel minus one. Pair
                // 02 64 reads as channel 3 at level 100.
                int key = this[LineHeaderLength + i] + 1;
                var value = this[LineHeaderLength + i + 1];

                var atom = new LocalPresetAtom(key, value);
                atoms.Add(atom);
            }

            return atoms;
        }
        

        public GlobalControlBroadcastAtom GetGlobalPresetAtom()
        {
            // The value bytes are read as a truncated atom starting after the line header.
            return GlobalControlBroadcastAtom.FromTruncatedAtom(this, LineHeaderLength);
        }

        public static SceneLine FromSettingsPayload(DeviceId deviceID, byte[] settings)
        {
            return FromBinaryValue(SceneType.LocalScene, deviceID, settings);
        }

        public static SceneLine FromSettingsPayload(DeviceId deviceID, SettingsPayload payload)
        {
            return SceneLine.FromSettingsPayload(deviceID, payload.GetBytes());
        }

        public static SceneLine FromProfileID(DeviceId gatewayID, int legacyProfileID)
        {
            var bytes = BitHelper.BigEndian.GetBytes((ushort)legacyProfileID);
            return FromBinaryValue(SceneType.GlobalScene, gatewayID, bytes);
        }

        public static SceneLine FromProfileID(DeviceId gatewayID, Guid profileID)
        {
            var bytes = BitHelper.BigEndian.GetBytes(profileID);
            return FromBinaryValue(SceneType.GlobalScene, gatewayID, bytes);
        }

        public static SceneLine FromLocalPresetAtoms(DeviceId deviceID, IList<LocalPresetAtom> atoms)
        {
            var atomBytes = new byte[atoms.Count * 2];
            var count = 0;
            foreach (var atom in atoms)
            {
                // The inverse of GetLocalPresetAtoms: channel 1 is stored as 0.
                atomBytes[count++] = (byte) (atom.ChannelNumber - 1);
                atomBytes[count++] = (byte) atom.DimLevel;
            }
            return FromBinaryValue(SceneType.LocalPreset, deviceID, atomBytes);
        }

        public static SceneLine FromGlobalPresetAtom(int globalChannelNumber, int dimLevel)
        {
            return FromGlobalPresetAtom(GlobalControlBroadcastAtom.FromAbsoluteDimmingValues(dimLevel, globalChannelNumber));
        }

        public static SceneLine FromGlobalPresetAtom(GlobalControlBroadcastAtom atom)
        {
            // The atom's first four bytes become the value, sent to the global broadcast ID.
            var bytes = atom.GetBytes(0, 4);
            return FromBinaryValue(SceneType.GlobalPreset, DeviceId.GlobalBroadcastID, bytes);
        }
        
        protected static SceneLine FromBinaryValue(SceneType type, DeviceId destinationID, byte[] value)
        {
            return FromBinaryValue(type, destinationID.ToBytes(), value);
        }

        protected static SceneLine FromBinaryValue(SceneType type, byte[] destinationID, IList<byte> value)
        {
            // The line is 2 + ID + value bytes: 8 for a legacy profile ID, and 22 for a Guid
            // profile with a 4-byte ID.
            var lineBytes = new byte[2 + destinationID.Length + value.Count];
            lineBytes[0] = (byte)type;
            lineBytes[1] = ((byte)value.Count);
            // LineHeaderLength − 4 is 2, which puts the ID right after the type and length bytes,
            // with the value after the ID.
            destinationID.CopyTo(lineBytes, LineHeaderLength - 4);
            value.CopyTo(lineBytes, LineHeaderLength - 4 + destinationID.Length);
            return new SceneLine(lineBytes, false);
        }

    }

    public static class SceneLineListExtensions
    {
        /// <summary>
        /// Reads lines[0], so the list must contain at least one line.
        /// </summary>
        public static SceneType GetSceneType(this List<SceneLine> lines) { return lines[0].Type; }
    }
}
