/*
 * Reads a preset scene token at fixed byte offsets 0 to 6: preset number, two pole setpoints, a
 * 16-bit fade time word split into a unit bit and a 15-bit value, and two option bytes.
 * BasicTokenFromValues checks its inputs and builds the seven bytes, so the result reads back
 * through the same properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
    public class PresetSceneToken : ImmutableBinaryChunk
    {
        public const int PresetNumberLimit = 16;
        public const int SetpointLimit = 100;

        public PresetSceneToken(ImmutableBinaryChunk payload)
            : base(payload, 0, -1, false)
        { }

        public PresetSceneToken(byte[] payloadBytes)
            : base(payloadBytes, true)
        { }

        // Byte 0
        public byte PresetNumber { get { return GetBytes(0, 1)[0]; } }

        // Byte 1
        public byte Pole1Setpoint { get { return GetBytes(1, 1)[0]; } }

        // Byte 2
        public byte Pole2Setpoint { get { return GetBytes(2, 1)[0]; } }

        // Byte 3
        // Bit 15
        // 0 = Seconds 
        // 1 = Tenths of seconds
        // Bits 0 - 14
        // Value
        public int FadeTimeData { get { return BitHelper.BytesToUInt16(GetBytes(3, 2)); } }

        /// <summary>
        /// A clear bit 15 means seconds; for example, 0x8005 sets the bit, so the unit is tenths
        /// and the fade lasts 0.5 seconds.
        /// </summary>
        public bool IsFadeTimeUnitSeconds { get { return ((FadeTimeData >> 15) & 1) == 0; } }

        /// <summary>
        /// Masking with 0x7FFF drops the unit bit, so 0x8005 yields 5.
        /// </summary>
        public int FadeTimeValue { get { return FadeTimeData & 0x7FFF; } }

        // Byte 5
        public byte OptionField1 { get { return GetBytes(5, 1)[0]; } }

        public bool IsWallPodSaveDisabled { get { return ((PresetSceneTokenOptions)OptionField1).HasFlag(PresetSceneTokenOptions.WallPodSaveDisabled); } }

        // Byte 6
        public byte OptionField2 { get { return GetBytes(6, 1)[0]; } }

        public static PresetSceneToken BasicTokenFromValues(byte presetIndex, byte setPoint, bool wallPodSaveEnabled)
        {
            // Valid indices are 0 to 15; 16 or higher throws.
            if (presetIndex >= PresetNumberLimit)
            {
                throw new IndexOutOfRangeException(string.Format("Valid preset index range: 0-{0}", (PresetNumberLimit - 1)));
            }
            if (setPoint > SetpointLimit)
            {
                throw new ArgumentOutOfRangeException(string.Format("Valid setpoint range: 0-{0}", SetpointLimit));
            }

            var bytes = new List<byte>();
            bytes.Add(presetIndex);
            bytes.Add(setPoint);
            bytes.Add((byte)0xFF); // Not Used.
            // Two zero bytes make the fade word 0 in either byte order, which means a seconds unit
            // and a value of 0.
            bytes.Add((byte)0x00); // Fade Time's unit and value
            bytes.Add((byte)0x00); // Fade Time's unit and value
            // Saving enabled writes 0xFE to byte 5 and disabled writes 0xFF; IsWallPodSaveDisabled
            // decodes this same byte.
            bytes.Add(wallPodSaveEnabled ? (byte)0xFE : (byte)0xFF);
            bytes.Add((byte)0xFF);  // Unsupported, so must always be 0xFF.

            return new PresetSceneToken(bytes.ToArray());
        }
    }
}
