/*
 * Builds the payload that starts a firmware update: a zero packet-version byte, then the type,
 * model and version fields from AirFirmwareStartChunk. It has no sub-command, tag ID or timeout,
 * which sets it apart from the clone start payload.
 */
using System;
using System.Collections.Generic;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Firmware.Packets
{
    public class AirStartFirmwareUpdate : SimpleBinaryChunk
    {
        public AirStartFirmwareUpdate(byte[] payloadBytes)
            : base(payloadBytes)
        { }

        public AirStartFirmwareUpdate(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        { }

        public AirStartFirmwareUpdate(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        { }

        protected AirStartFirmwareUpdate(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        { }

        public byte Version
        {
            get
            {
                // Byte 0 is the packet-version byte, not the firmware version, which is stored
                // later in the payload.
                return this[0];
            }
        }

        [CLSCompliant(false)]
        public static AirStartFirmwareUpdate FromValue(AirFirmwareType type, NumericVersion version)
        {
            // The empty-string model becomes an empty chunk, so no model field is written.
            return FromValue(type, new List<string> {""}, version);
        }

        [CLSCompliant(false)]
        public static AirStartFirmwareUpdate FromValue(AirFirmwareType type, string model, NumericVersion version)
        {
            return FromValue(type, new List<string>() {model}, version);
        }

        [CLSCompliant(false)]
        public static AirStartFirmwareUpdate FromValue(AirFirmwareType type, List<string> models, NumericVersion version)
        {
            // The packet-version byte must come first, since Version reads it from index 0.
            IList<byte>[] chunks = new[]
            {
                AirFirmwareStartChunk.GetPacketVersion(),
                AirFirmwareStartChunk.GetType(type),
                AirFirmwareStartChunk.GetModels(models),
                AirFirmwareStartChunk.GetVersion(version)
            };

            return new AirStartFirmwareUpdate(SimpleBinaryChunk.FromSegments(chunks));
        }
    }
}
