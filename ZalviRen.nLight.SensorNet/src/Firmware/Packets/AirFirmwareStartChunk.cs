/*
 * Encodes the key-prefixed fields that make up firmware start payloads. Each method returns a
 * chunk holding a key from AirFirmwareStartKeys followed by its value bytes. AirFirmwareClone and
 * AirStartFirmwareUpdate join these chunks in their own order.
 */
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Firmware.Packets
{
    public static class AirFirmwareStartChunk
    {
        public const int Version = 0;

        public static SimpleBinaryChunk GetPacketVersion()
        {
            // A single zero byte.
            return new SimpleBinaryChunk(new byte[1]);
        }

        public static SimpleBinaryChunk GetType(AirFirmwareType type)
        {
            return SimpleBinaryChunk.FromSegments(
                new IList<byte>[]
                {
                    AirFirmwareStartKeys.Type.ToArray(),
                    new[]{ (byte)type }
                });
        }

        public static SimpleBinaryChunk GetModel(string model)
        {
            // A null or empty model produces no bytes at all, key included, so the field is left
            // out.
            if (string.IsNullOrEmpty(model))
            {
                return new SimpleBinaryChunk(new byte[0]);
            }

            // The model is written as its key, then its UTF-8 bytes, then a zero terminator. For
            // example, "AB" becomes the key bytes, then 41 42 00.
            IList<byte>[] test = new byte[][]
            {
                AirFirmwareStartKeys.Model.ToArray(),
                //Byte array from string
                System.Text.Encoding.UTF8.GetBytes(model),
                //Terminate String
                new byte[1]
            };

            return SimpleBinaryChunk.FromSegments(test);
        }

        public static SimpleBinaryChunk GetModels(List<string> model)
        {
            // One model field per entry, in list order; a null list makes Select throw.
            var modelChunks = model.Select(m => GetModel(m)).ToArray();
            return SimpleBinaryChunk.FromSegments(modelChunks);
        }

        public static SimpleBinaryChunk GetVersion(NumericVersion version)
        {
            return SimpleBinaryChunk.FromSegments(
                new IList<byte>[]
                {
                    AirFirmwareStartKeys.Version.ToArray(),
                    version.GetBytes()
                });
        }

        public static SimpleBinaryChunk GetTagId()
        {
            return SimpleBinaryChunk.FromSegments(
                new IList<byte>[]
                {
                    AirFirmwareStartKeys.TagID.ToArray(),                
                    TagIdRegistry.GetTagIdBytes()
                });
        }

        public static SimpleBinaryChunk GetTimeout(byte timeout)
        {
            return SimpleBinaryChunk.FromSegments(
                new IList<byte>[]
                {
                    AirFirmwareStartKeys.Timeout.ToArray(),
                    new[] {timeout}
                });
        }
    }
}
