/*
 * Builds and reads a scene-selector payload and converts scene-settings replies into it. Byte 0 is
 * the button number minus one and byte 1 the sub-command. A SceneLine starts at byte 2, with the
 * scene type at 2 and a value length at 3. FromPayload(byte[], bool) drops the leading subject
 * byte, uses it to tell a legacy reply from a current one, and passes the rest to the matching
 * converter. Both converters insert bytes so that the same scene data gives the same layout and
 * value length.
 */
using ZalviRen.nLight.SensorNet.Scenes;
using System;

namespace ZalviRen.nLight.SensorNet.Packets.Scenes
{
    /// <summary>
    /// this is the payload that is passed to muzak
    /// it includes only the button number as well as the scene line. it does not include
    /// whether it is a local or global scene
    /// it does include the scene command 
    /// </summary>
    public class SceneSelectorPayload : ImmutableBinaryChunk
    {
        /// <summary>
        /// this is the offet between the interposed payload and the source payload
        /// </summary>
        public const int Overhead = 8;

        /// <summary>
        /// doesn't include value length
        /// </summary>
        public const int OverheadWithoutValueLength = 7;

        /// <summary>
        /// used for muzak backwards compatibility
        /// </summary>
        public const int LegacyOverhead = 6;
        private const int SubCommandIndex = 1;
        private const int SceneTypeIndex = 2;
        private const int ReplySubjectIndex = 0;

        public SceneSelectorPayload(byte[] payloadBytes) : base(payloadBytes, true)
        {
        }

        public SceneSelectorPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true)
        {
        }

        public SceneSelectorPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected SceneSelectorPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public int ButtonNumber
        {
            // The button is stored zero-based, so a stored 0 is button 1.
            get { return (this[ReplySubjectIndex] + 1); }
        }

        public SceneSelectorSubCommand Command
        {
            get { return (SceneSelectorSubCommand)this[SubCommandIndex]; }
        }

        public SceneLine SceneLine
        {
            get { return new SceneLine(this, 2); }
        }

        public bool IsTerminal
        {
            get { return (Command == SceneSelectorSubCommand.EndOfScene); }
        }

        public static SceneSelectorPayload FromValues(int buttonNumber, SceneSelectorSubCommand command, SceneLine line)
        {
            // Two header bytes come first, then the scene line unchanged, so a 6-byte line gives
            // an 8-byte payload.
            var bytes = new byte[2 + line.Length];
            bytes[ReplySubjectIndex] = (byte)(buttonNumber - 1);
            bytes[SubCommandIndex] = (byte)command;
            line.CopyTo(bytes, 2);
            return new SceneSelectorPayload(bytes, false);
        }

        /// <summary>
        /// Legacy replies carry no scene type, so it is inferred: GlobalScene when the target is a
        /// gateway, LocalScene otherwise.
        /// </summary>
        private static SceneType GetLegacySceneType(bool isTargetAGateway)
        {
            if (isTargetAGateway)
            {
                return SceneType.GlobalScene;
            }
            else
            {
                return SceneType.LocalScene;
            }
        }

        private static bool IsLegacy(byte[] payload)
        {
            // Byte 0 is the subject byte of the full reply. A legacy subject returns true, a
            // current one returns false, and any other value throws before any conversion starts.
            if (payload[/*SubjectByteOffset=*/0].Is(SensorNetSubject.PollLegacySceneSettings))
            {
                return true;
            }

            if (payload[/*SubjectByteOffset=*/0].Is(SensorNetSubject.PollSceneSettings))
            {
                return false;
            }

            throw new SensorNetPacketFormatException("Did not receive expected response: PollSceneSettings");
        }

        public static SceneSelectorPayload FromLegacyPayload(ArraySegment<byte> legacyPayload, bool isTargetAGateway)
        {
            // Legacy input lacks the scene type and length bytes, so the output is two bytes
            // longer. A 10-byte segment gives 12 bytes: input bytes 0-1 are kept, the scene type
            // goes at 2, 10 - 6 = 4 goes at 3, and input bytes 2-9 land at 4-11.
            var bytes = new byte[2 + legacyPayload.Count];
            Array.Copy(legacyPayload.Array, legacyPayload.Offset, bytes, 0, 2);

            bytes[SceneTypeIndex] = (byte)GetLegacySceneType(isTargetAGateway);

            // Length. Subtract extra bytes away that Muzak does not need
            bytes[3] = (byte)(legacyPayload.Count - LegacyOverhead);
            Array.Copy(legacyPayload.Array, legacyPayload.Offset + 2, bytes, 4, legacyPayload.Count - 2);
            return new SceneSelectorPayload(bytes, false);
        }

        public static SceneSelectorPayload FromPayload(ArraySegment<byte> payload)
        {
            // Current input already has the scene type at byte 2, so only the length byte is
            // inserted. A 12-byte segment gives 13 bytes: input bytes 0-2 are kept, 12 - 7 = 5
            // goes at 3, and input bytes 3-11 land at 4-12. This input is one byte longer than
            // legacy input for the same data, so it subtracts 7 instead of 6.
            var bytes = new byte[1 + payload.Count];
            Array.Copy(payload.Array, payload.Offset, bytes, 0, 3);
            bytes[3] = (byte)(payload.Count - OverheadWithoutValueLength);
            Array.Copy(payload.Array, payload.Offset + 3, bytes, 4, payload.Count - 3);
            return new SceneSelectorPayload(bytes, false);
        }

        public static SceneSelectorPayload FromPayload(byte[] payload, bool isTargetAGateway)
        {
            // The segment starts after byte 0, so IsLegacy sees the subject byte but the
            // converters see only the bytes after it.
            var segment = new ArraySegment<byte>(payload, 1, payload.Length - 1);

            if (IsLegacy(payload))
            {
                return FromLegacyPayload(segment, isTargetAGateway);
            }
            else
            {
                return FromPayload(segment);
            }
        }
    }
}
