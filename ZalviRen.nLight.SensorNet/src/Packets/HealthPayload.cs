/*
 * Wraps a health payload as an immutable binary chunk and turns it into health values by walking
 * the shared field table in HealthHelper.HealthFields. GetValues uses the first two bytes to pick
 * which field flags apply. It then has each matching field read its own integer from the payload
 * segment.
 */
using System;
using System.Collections.Generic;
using ZalviRen.nLight.SensorNet.Health;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Packets
{
    public class HealthPayload : ImmutableBinaryChunk
    {
        public HealthPayload(byte[] payloadBytes) : base(payloadBytes, true) { }
        public HealthPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true) { }
        public HealthPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count, false) { }
        protected HealthPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) { }
        
        public List<HealthValue> GetValues()
        {
            // Under two bytes selects Pilot fields. Otherwise, if the first two bytes form a
            // supported setting key, Production fields are selected. If not, no flags are
            // selected, so every field is skipped and the list comes back empty.
            var supportFlags = this.Length < 2 ? HealthFieldFlags.Pilot : (SettingHelper.IsSupportedKey(this[0], this[1]) ? HealthFieldFlags.Production : 0);
            var list = new List<HealthValue>();
            foreach (var field in HealthHelper.HealthFields)
            {
                if ((field.Flags & supportFlags) == 0)
                {
                    continue;
                }

                // Results keep the order of HealthHelper.HealthFields.
                var value = field.ReadInt32(this.Segment);
                list.Add(new HealthValue(field, value));
            }
            return list;
        }

        public static HealthPayload FromHex(String hex)
        {
            // Hex input goes through the protected constructor with untrustedInputSource set to
            // false.
            return new HealthPayload(BitHelper.HexToBytes(hex), false);
        }

    }
}
