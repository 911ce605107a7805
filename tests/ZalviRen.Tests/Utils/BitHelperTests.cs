using System;
using System.Collections;
using System.IO;
using System.Text;
using Xunit;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Tests.Utils
{
    public class BitHelperTests
    {
        private static readonly byte[] CheckInput = Encoding.ASCII.GetBytes("123456789");

        [Fact]
        public void Crcs_MatchPublishedCheckValues()
        {
            // Published "check" values of the CRC catalogue for the input "123456789".
            Assert.Equal(0xCBF43926U, CheckInput.CalcCrc32(0xEDB88320U, 0U));   // CRC-32
            Assert.Equal(new byte[] { 0x29, 0xB1 }, CheckInput.CalcCrcCcitt(BitHelper.InitialCrcValue.FFFF)); // CRC-16/CCITT-FALSE
            Assert.Equal(0xFEE8, BitHelper.CalcCrc16(CheckInput, 0x8005));      // CRC-16/BUYPASS
            Assert.Equal(0xFEE8, BitHelper.CalcCrc16(new ArraySegment<byte>(Encoding.ASCII.GetBytes("xx123456789"), 2, 9), 0x8005));

            // The stream form starts over from the beginning, even when the stream was read to its end.
            var stream = new MemoryStream(CheckInput);
            stream.Seek(0, SeekOrigin.End);
            Assert.Equal(0xFEE8, BitHelper.CalcCrc16(stream));
        }

        [Fact]
        public void Checksum_IsEightBitFletcher()
        {
            // By hand: A = 0xFF, 0xFE (0x1FE mod 256); B = 0xFF, 0xFD (0xFF + 0xFE mod 256).
            var buffer = new byte[] { 0x00, 0xFF, 0xFF, 0x00, 0x00 };
            BitHelper.Checksum(buffer, 1, 2, out var cka, out var ckb);
            Assert.Equal((0xFE, 0xFD), (cka, ckb));

            // The three-argument form writes Cka, Ckb right after the range.
            BitHelper.Checksum(buffer, 1, 2);
            Assert.Equal(new byte[] { 0x00, 0xFF, 0xFF, 0xFE, 0xFD }, buffer);
        }

        [Fact]
        public void HexAndIntegers_AreUpperCaseAndBigEndian()
        {
            var bytes = new byte[] { 0xBE, 0xB1, 0x19, 0x5C };
            Assert.Equal("BEB1195C", bytes.BytesToHex());
            Assert.Equal("195C", BitHelper.BytesToHex(bytes, 2, 2));
            Assert.Equal("BE B1 19 5C", BitHelper.BytesToHex(bytes, " "));
            Assert.Equal(new byte[] { 0xFE, 0x0a }, "fe0A".HexToBytes());
            Assert.True(BitHelper.IsHex("0aF"));
            Assert.False(BitHelper.IsHex("0G"));

            Assert.Equal(0xFE00U, "FE00".HexToBytes().BytesToUInt32());
            Assert.Equal(0x12U, new byte[] { 0x12 }.BytesToUInt32());
            Assert.Equal(0x010203U, new byte[] { 1, 2, 3 }.BytesToUInt32());
            Assert.Equal((ushort)0xBEB1, BitHelper.BytesToUInt16(new byte[] { 0xBE, 0xB1 }));
            Assert.Throws<ArgumentException>(() => new byte[5].BytesToUInt32());
            Assert.Equal(new byte[] { 0x12, 0x34 }, ((ushort)0x1234).UInt16ToBytes());
            Assert.Equal(new byte[] { 0, 0, 0x12, 0x34 }, BitHelper.UInt32ToBytes(0x1234U));
        }

        [Fact]
        public void Timestamps_AreBase64RowVersions()
        {
            // 00 00 00 00 00 00 07 D1 in base64 is "AAAAAAAAB9E=" and 0x07D1 is 2001.
            Assert.Equal(2001L, "AAAAAAAAB9E=".StringToTimeStamp());
            Assert.Equal("AAAAAAAAB9E=", BitHelper.TimestampToString(2001L));
            Assert.Equal(0L, BitHelper.StringToTimeStamp(null));
            Assert.Null(BitHelper.TimestampToString(0L));
        }

        [Fact]
        public void BitArrays_ReadBitZeroAsLeastSignificant()
        {
            Assert.Equal(13, BitHelper.BitArrayToInt(new BitArray(new[] { true, false, true, true })));
            var five = 5.IntToBitArray();
            Assert.Equal(32, five.Length);
            Assert.True(five[0] && !five[1] && five[2]);

            // Compared as numbers, whatever the lengths.
            Assert.Equal(0, BitHelper.CompareBitArrays(five, new BitArray(new[] { true, false, true })));
            Assert.True(BitHelper.CompareBitArrays(five, 4.IntToBitArray()) > 0);
            Assert.True(BitHelper.CompareBitArrays(new BitArray(new[] { false, true }), new BitArray(new[] { true, false, true })) < 0);
        }
    }
}
