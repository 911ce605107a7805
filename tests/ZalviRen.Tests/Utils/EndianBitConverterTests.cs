using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Tests.Utils
{
    public class EndianBitConverterTests
    {
        [Fact]
        public void BigAndLittle_OrderBytesOppositeWays()
        {
            Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, EndianBitConverter.Big.GetBytes(0x12345678));
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, new LittleEndianBitConverter().GetBytes(0x12345678U));
            Assert.Equal(new byte[] { 0xFF, 0xFE }, BitHelper.BigEndian.GetBytes((short)-2));

            var data = new byte[] { 0x00, 0xFF, 0xFE, 0x01, 0x02 };
            Assert.Equal((short)-2, EndianBitConverter.Big.ToInt16(data, 1));
            Assert.Equal((ushort)0xFEFF, BitHelper.LittleEndian.ToUInt16(data, 1));
            Assert.Equal(0xFF_FE_01_02U, EndianBitConverter.Big.ToUInt32(data, 1));
            Assert.Equal(0x0201FEFF, EndianBitConverter.Little.ToInt32(data, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => EndianBitConverter.Big.ToUInt32(data, 2));

            var buffer = new byte[4];
            new BigEndianBitConverter().CopyBytes((ushort)0xA1B2, buffer, 1);
            Assert.Equal(new byte[] { 0, 0xA1, 0xB2, 0 }, buffer);
        }

        [Fact]
        public void Guids_BigEndianFollowTheTextOrder()
        {
            var bytes = new byte[17];
            for (int i = 0; i < 16; i++)
            {
                bytes[i + 1] = (byte)i;
            }
            var big = EndianBitConverter.Big.ToGuid(bytes, 1);
            Assert.Equal(new Guid("00010203-0405-0607-0809-0a0b0c0d0e0f"), big);
            Assert.Equal(new Guid("03020100-0504-0706-0809-0a0b0c0d0e0f"), EndianBitConverter.Little.ToGuid(bytes, 1));
            Assert.Equal(bytes[1..], BitHelper.BigEndian.GetBytes(big));
        }

        [Fact]
        public void SegmentStream_ReadsAcrossChunksAndSeesNewOnes()
        {
            var chunks = new List<IList<byte>> { new byte[] { 1, 2 }, new byte[] { 3 } };
            var stream = new SegmentStream(chunks);
            var buffer = new byte[4];

            Assert.Equal(3, stream.Read(buffer, 0, 4));
            Assert.Equal(-1, stream.ReadByte());

            chunks.Add(new List<byte> { 4, 5 });
            Assert.Equal(5, stream.Length);
            Assert.Equal(4, stream.ReadByte());

            stream.Position = 1;
            Assert.Equal(4, stream.Read(buffer, 0, 4));
            Assert.Equal(new byte[] { 2, 3, 4, 5 }, buffer);
        }
    }
}
