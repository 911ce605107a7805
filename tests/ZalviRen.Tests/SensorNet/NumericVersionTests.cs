using Xunit;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet;

namespace ZalviRen.Tests.SensorNet
{
    public class NumericVersionTests
    {
        [Fact]
        public void Parse_AcceptsEveryVersionForm()
        {
            Assert.Equal(new long[] { 1, 2, 3 }, NumericVersion.Parse("1.2.3").Version);
            Assert.Equal(new long[] { 1, 2, 3, 40000 }, NumericVersion.Parse("1.2.3.40000").Version);
            Assert.Equal(new long[] { 15 }, NumericVersion.Parse("Z-015").Version);
            Assert.Equal("Z-015", NumericVersion.Parse("Z-015").ToString());
            Assert.Equal(NumericVersion.Parse("Z-015"), NumericVersion.Parse("015"));
            Assert.True(NumericVersion.Parse("D") < NumericVersion.Parse("Z-001"));
            Assert.True(NumericVersion.Parse("1.10.0") > "1.9.9");
            Assert.Throws<System.FormatException>(() => NumericVersion.Parse("1.x"));
            Assert.Equal(new long[] { 1, 0 }, new NumericVersion("1.x", false).Version);
        }

        [Fact]
        public void ByteForms_RoundTrip()
        {
            // Three parts are padded to the 9-byte entry with 1, 2, 3, ...; a fourth part is 48-bit.
            Assert.Equal(new byte[] { 1, 2, 3, 1, 2, 3, 4, 5, 6 }, NumericVersion.Parse("1.2.3").GetBytes());
            var four = NumericVersion.Parse("4.5.6.66051");
            Assert.Equal(new byte[] { 4, 5, 6, 0, 0, 0, 1, 2, 3 }, four.GetBytes());
            Assert.Equal(four, new NumericVersion(four.GetBytes()));
            Assert.Equal("1.2.3", new NumericVersion(NumericVersion.Parse("1.2.3").GetBytes()).ToString());

            // The single byte of a firmware number reads back through the firmware metadata.
            Assert.Equal((byte)'D', NumericVersion.Parse("D").GetTruncatedByteFormat());
            Assert.Equal(104, NumericVersion.Parse("Z-015").GetTruncatedByteFormat());
            Assert.Equal(3, NumericVersion.Parse("Z-170").GetTruncatedByteFormat());
            var number = FirmwareNumber.Parse("F0194ABCZ-015");
            Assert.Equal("F0194ABCZ-015", number.ToString());
            Assert.Equal(104, number.ToBytes()[8]);
        }
    }
}
