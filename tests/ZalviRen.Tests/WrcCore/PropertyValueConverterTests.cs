using Xunit;
using ZalviRen.WRC.Core.Helpers.PropertyValueConverters;

namespace ZalviRen.Tests.WrcCore
{
    public class PropertyValueConverterTests
    {
        [Fact]
        public void IlluminanceInFootCandles_GoesToTheDeviceInLux_AndComesBack()
        {
            var data = IlluminanceFootCandleConverter.Instance.ToData(100);

            // 100 fc is 1076 lux (0x0434), big-endian.
            Assert.Equal(new byte[] { 0x04, 0x34 }, data);
            Assert.Equal(100, IlluminanceFootCandleConverter.Instance.ToValue(data));
        }
    }
}
