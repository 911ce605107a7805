/*
 * Builds firmware-clone command payloads, each led by a one-byte clone sub-command. CreateStart
 * joins that Start byte with the key-prefixed fields from AirFirmwareStartChunk, in this order:
 * type, models, version, tag ID and timeout.
 */
using System;
using System.Collections.Generic;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Firmware.Packets
{
    public class AirFirmwareClone : SimpleBinaryChunk
    {
        public AirFirmwareClone(byte[] payloadBytes)
            : base(payloadBytes)
        { }

        public AirFirmwareClone(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        { }

        public AirFirmwareClone(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        { }

        protected AirFirmwareClone(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        { }

        public static AirFirmwareClone FromValue(AirCloneSubCommands command)
        {
            // The payload is only the sub-command byte, with no fields after it.
            return new AirFirmwareClone(new[] { (byte)command });
        }

        public static SimpleBinaryChunk GetCloneSubCommand(AirCloneSubCommands command)
        {
            // Gives back a plain chunk instead of an AirFirmwareClone, so CreateStart can use it
            // as one segment of a larger payload.
            return new SimpleBinaryChunk(new [] { (byte)command });
        }

        public static AirFirmwareClone CreateStart(AirFirmwareType type, NumericVersion version, byte timeout)
        {
            // The list holds a single empty string, which GetModel turns into an empty chunk, so
            // no model field is written.
            return CreateStart(type, new List<string> {""}, version, timeout);
        }

        public static AirFirmwareClone CreateStart(AirFirmwareType type, string model, NumericVersion version, byte timeout)
        {
            return CreateStart(type, new List<string> {model}, version, timeout);
        }

        public static AirFirmwareClone CreateStart(AirFirmwareType type, List<string> models, NumericVersion version, byte timeout)
        {
            // The segments are joined in array order, so reordering them changes the bytes on the
            // wire.
            IList<byte>[] chunks = new[] {
                GetCloneSubCommand(AirCloneSubCommands.Start),
                AirFirmwareStartChunk.GetType(type),
                AirFirmwareStartChunk.GetModels(models),
                AirFirmwareStartChunk.GetVersion(version),
                AirFirmwareStartChunk.GetTagId(),
                AirFirmwareStartChunk.GetTimeout(timeout)
            };
            return new AirFirmwareClone(SimpleBinaryChunk.FromSegments(chunks));
        }
    }
}
