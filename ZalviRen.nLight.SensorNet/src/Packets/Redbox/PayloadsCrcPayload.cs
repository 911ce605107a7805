/*
 * Holds eight two-byte CRCs, one per stored device data block, at offsets 0 to 14, and checks
 * whether locally held payloads match them. Each *CrcMatches method rebuilds the EEPROM byte image
 * for its block, in some cases adding settings-element bytes or sorting entries first. It then
 * computes a CRC-CCITT seeded with 0xFFFF, reverses the CRC's bytes and compares the result with
 * the stored value. A CRC missing from a short payload reads as EmptyCrc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class PayloadsCrcPayload : ImmutableBinaryChunk
    {
        /// <summary>
        /// EmptyCrc is four zero bytes, while each computed CRC is two bytes. A missing CRC
        /// therefore never compares equal to a computed one.
        /// </summary>
        public static readonly byte[] EmptyCrc = new byte[4];
        private const int CrcLength = 2;

        public PayloadsCrcPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {

        }

        public PayloadsCrcPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {

        }

        public PayloadsCrcPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {

        }

        protected PayloadsCrcPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        private byte[] GetCrcAtOffset(int offset)
        {
            // A CRC is returned only if both of its bytes are present. With a 10-byte payload,
            // UserLabelCrc at offset 10 and every later CRC fall back to EmptyCrc.
            if (Length < (offset + CrcLength))
            {
                return EmptyCrc;
            }

            return GetBytes(offset, CrcLength);
        }

        public byte[] CapabilitiesCrc
        {
            get { return GetCrcAtOffset(0); }
        }

        public byte[] DefaultSettingsCrc
        {
            get { return GetCrcAtOffset(2); }
        }

        public byte[] MasterSettingsCrc
        {
            get { return GetCrcAtOffset(4); }
        }

        public byte[] AirGlobalSettingsCrc
        {
            get { return GetCrcAtOffset(6); }
        }

        public byte[] AirScenesCrc
        {
            get { return GetCrcAtOffset(8); }
        }

        public byte[] UserLabelCrc
        {
            get { return GetCrcAtOffset(10); }
        }

        public byte[] FirmwareVersionCrc
        {
            get { return GetCrcAtOffset(12); }
        }

        public byte[] TriggerEffectCrc
        {
            get { return GetCrcAtOffset(14); }
        }

        private bool CheckPayloadCrcMatches(byte[] data, byte[] settingCrc)
        {
            // The computed CRC's bytes are reversed before comparing, so the stored bytes run in
            // the opposite order from what CalcCrcCcitt returns.
            return data
                .CalcCrcCcitt(BitHelper.InitialCrcValue.FFFF)
                .Reverse()
                .SequenceEqual(settingCrc);
        }

        public bool CapabilitiesCrcMatches(CapabilitiesPayload payload)
        {
            var packetMessageBytes = payload.GetBytes();
            // The buffer has room for a leading element byte plus the payload. An empty payload
            // still gives a two-byte buffer, with a zero after the element byte.
            byte[] eepromMessageBytes = new byte[Math.Max(1, packetMessageBytes.Length) + 1];

            eepromMessageBytes[0] = (byte)SettingsElement.Capabilities;
            Buffer.BlockCopy(packetMessageBytes, 0, eepromMessageBytes, 1, packetMessageBytes.Length);

            return CheckPayloadCrcMatches(eepromMessageBytes, CapabilitiesCrc);
        }

        public bool DefaultSettingsCrcMatches(SettingsPayload payload)
        {
            return CheckPayloadCrcMatches(payload.GetBytes(), DefaultSettingsCrc);
        }

        public bool MasterSettingsCrcMatches(SettingsPayload payload)
        {
            return CheckPayloadCrcMatches(payload.GetBytes(), MasterSettingsCrc);
        }

        public bool AirGlobalSettingsCrcMatches(List<WideBitmaskChannelPayload> payloads)
        {
            // Sorting by pole number fixes the order, so callers may pass channels in any order.
            // The caller's list itself is not changed, because the sort builds a new list.
            payloads = payloads.OrderBy(p => p.PoleNumber).ToList();
            var eepromPayloadBytes = new List<byte>();
            foreach (WideBitmaskChannelPayload p in payloads)
            {
                // This prepend is because EEPROM AIR global settings are stored with the
                // message type in front of them, so the CRC includes it
                eepromPayloadBytes.Add((byte)SettingsElement.AirGlobalSettings);

                eepromPayloadBytes.AddRange(p.GetBytes());
            }

            return CheckPayloadCrcMatches(eepromPayloadBytes.ToArray(), AirGlobalSettingsCrc);
        }

        public bool AirScenesCrcMatches(List<PresetSceneToken> tokens)
        {
            // Scenes are hashed in preset-number order with no element prefix, unlike the global
            // settings.
            tokens = tokens.OrderBy(t => t.PresetNumber).ToList();
            var eepromPayloadBytes = new List<byte>();

            foreach (PresetSceneToken t in tokens)
            {
                eepromPayloadBytes.AddRange(t.GetBytes());
            }

            return CheckPayloadCrcMatches(eepromPayloadBytes.ToArray(), AirScenesCrc);
        }

        public bool FirmwareVersionCrcMatches(VersionValuePayload payload)
        {
            // The SortedDictionary orders entries by VersionType, which fixes the byte order the
            // CRC sees.
            var versionsDictionary = new SortedDictionary<VersionType, NumericVersion>(payload.GetValues(true));

            var eepromPayloadBytes = new List<byte>();

            foreach (var i in versionsDictionary.Select((ValueKvp, Index) => (new { ValueKvp, Index })))
            {
                int index = i.Index;
                VersionType versionType = i.ValueKvp.Key;
                NumericVersion version = i.ValueKvp.Value;

                // The first entry is preceded by the element byte and two zero bytes. Later
                // even-indexed entries get the element byte and (index % 2) + 1, which is always 1
                // for them. Odd-indexed entries get no prefix. With three versions the image is:
                // header, type0, version0, type1, version1, element, 1, type2, version2.
                if (index == 0)
                {
                    eepromPayloadBytes.AddRange(new byte[] { (byte)SettingsElement.FirmwareVersions, 0x00, 0x00 });
                }
                else if ((index % 2) == 0)
                {
                    eepromPayloadBytes.AddRange(new byte[] { (byte)SettingsElement.FirmwareVersions, (byte)((index % 2) + 1) });
                }

                eepromPayloadBytes.Add((byte)versionType);

                eepromPayloadBytes.AddRange(version.GetBytes());
            }

            return CheckPayloadCrcMatches(eepromPayloadBytes.ToArray(), FirmwareVersionCrc);
        }

        public bool TriggerEffectCrcMatches(TriggerEffectTable table)
        {
            // The table's own byte sequence is hashed as is, with no prefix.
            return CheckPayloadCrcMatches(table.ToArray(), TriggerEffectCrc);
        }
    }
}
