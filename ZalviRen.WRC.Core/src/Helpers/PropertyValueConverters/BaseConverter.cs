/*
 * Shared encoding helpers behind the property value converters. Each subclass fixes a
 * Characteristic and a bit size. Encoding clamps an int to a range and scales it, while decoding
 * first checks that the byte count matches the bit size. Only the decoding paths call
 * ValidateData.
 */
using System;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Models.Mesh;

namespace ZalviRen.WRC.Core.Helpers.PropertyValueConverters
{
    public abstract class BaseConverter
    {
        public Characteristic Characteristic { get; private set; }
        public int BitSize { get; private set; }

        private const double fcToLux = 10.764;

        public BaseConverter(Characteristic characteristic, int bitSize)
        {
            Characteristic = characteristic;
            BitSize = bitSize;
        }

        /// <summary>
        /// Bytes needed for BitSize, rounded up: 24 bits gives 3, and 12 bits gives 2.
        /// </summary>
        private int ExpectedLength => (BitSize / 8 + (BitSize % 8 == 0 ? 0 : 1));

        /// <summary>
        /// Clamps rather than throws, so out-of-range inputs saturate at min or max.
        /// </summary>
        private int EnforceIntegerRange(int value, int min, int max)
        {
            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }

        private int EnforcePercentageValue(int value, int min = 0, int max = 100)
            => EnforceIntegerRange(value, min, max);

        private int EnforceSecondValue(int value, int min = 0, int max = 1800)
            => EnforceIntegerRange(value, min, max);

        /// <summary>
        /// Throws ArgumentException for null, empty, or any length other than ExpectedLength.
        /// </summary>
        protected void ValidateData(byte[] data)
        {
            if (data == null || data.Length == 0) throw new ArgumentException("Converter data cannot be null or empty");
            var length = data.Length;
            if (length != ExpectedLength)
                throw new ArgumentException(
                    $"Data length of {length * 8} incompatible with data size of {BitSize}");
        }

        protected byte[] PercentageToBytes(int value)
        {
            // Integer scaling truncates: 1 becomes 65535 / 100 = 655, which BytesToPercentage
            // rounds back to 1.
            var handledValue = EnforcePercentageValue(value) * UInt16.MaxValue / 100;
            return BitHelper.UInt16ToBytes((UInt16)handledValue);
        }

        protected int BytesToPercentage(byte[] data)
        {
            ValidateData(data);
            return (int)Math.Round((BitHelper.BytesToUInt16(data) * 100.0) / UInt16.MaxValue);
        }

        protected byte[] SecondToBytes(int value)
        {
            // The 1800-second cap gives at most 1,800,000 ms, which fits in 24 bits.
            var handledValue =
                Convert.ToUInt32(EnforceSecondValue(value) * 1000); // UInt24 not supported, so round up to uint32
            // Keeps the last ExpectedLength bytes of the four-byte encoding, so a 24-bit converter
            // drops one leading byte.
            return BitHelper.UInt32ToBytes(handledValue).Skip(ExpectedLength < 4 ? 4 - ExpectedLength : 0)
                .ToArray();
        }

        protected int BytesToSecond(byte[] data)
        {
            ValidateData(data);
            // Integer division drops sub-second remainders: 2,500 ms reads as 2 seconds.
            return (int) BitHelper.BytesToUInt32(data) / 1000;
        }

        protected byte[] EnumToBytes(int value)
        {
            var handledValue = EnforceIntegerRange(value, 0, Int32.MaxValue);
            return BitHelper.UInt32ToBytes(Convert.ToUInt32(handledValue)).Skip(ExpectedLength < 4 ? 4 - ExpectedLength : 0).ToArray();
        }

        protected int BytesToEnum(byte[] data)
        {
            ValidateData(data);
            return (int)BitHelper.BytesToUInt32(data);
        }

        protected byte[] FootCandleToBytes(int value)
        {
            var handledValue = EnforceIntegerRange(value, 0, 2000);
            // Clamped to 0 to 2000, then multiplied by 10.764 (lux per foot-candle) and rounded;
            // 100 gives 1076.
            return BitHelper.UInt16ToBytes((UInt16)Math.Round((handledValue * fcToLux)));
        }

        protected int BytesToFootCandle(byte[] data)
        {
            ValidateData(data);
            // Reverses the foot-candle scaling: 1076 divided by 10.764 is 99.96, which rounds to
            // 100.
            return (int)Math.Round(BitHelper.BytesToUInt16(data) / fcToLux);
        }
    }
}
