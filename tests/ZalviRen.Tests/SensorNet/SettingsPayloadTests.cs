using System.Linq;
using Xunit;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.Tests.SensorNet
{
    public class SettingsPayloadTests
    {
        [Fact]
        public void DefaultAndMasterPayloads_ReadAndWriteBackUnchanged()
        {
            // A two-pole sensor with relay (NCM R2P): time delays 5 and 7, tracking off/on,
            // override, occupancy broadcasting, PIR sensitivity, tracking channel masks and
            // broadcast channels in the master block.
            var standard = new byte[] { 0x02, 0x0C,
                                        0x05, 0x01, 0x02, 0x01, 0x03, 0, 0, 0, 0, 0x02, 0, 0x01, 0, 0,
                                        0x07, 0x02, 0x01, 0x02, 0x02, 0, 0, 0, 0, 0x01, 0, 0x02, 0, 0 };
            var master = new byte[] { 0x02, 0x0C,
                                      0x02, 0x01, 0, 0,
                                      0x80, 0x01, 0x00, 0x03, 0x40, 0x00, 0x04, 0, 0, 0,
                                      0x00, 0x02, 0x00, 0x00, 0x00, 0x10, 0x0B, 0, 0, 0 };

            foreach (var (ns, bytes) in new[] { (DataFieldNamespace.StandardSettings, standard), (DataFieldNamespace.MasterSettings, master) })
            {
                var payload = new SettingsPayload(ns, bytes);
                var values = payload.GetValues();

                var rewritten = SettingsPayload.FromValues(ns, payload.SettingFormatKey, values);

                Assert.Equal(bytes, rewritten.GetBytes());
                Assert.Equal(values.Count, rewritten.GetValues().Count);
            }

            var poleTwo = new SettingsPayload(DataFieldNamespace.StandardSettings, standard).GetValues().Where(v => v.PoleNumber == 2).ToList();
            Assert.Equal(7, poleTwo.Single(v => v.Type == SettingType.TimeDelay).GetValueInt32());
            var masterValues = new SettingsPayload(DataFieldNamespace.MasterSettings, master).GetValues();
            Assert.Equal(0x8001, masterValues.Single(v => v.Encoding == SettingEncoding.OccupancyTrackingChannels && v.PoleNumber == 1).GetValueInt32());
            Assert.Equal(0x0B, masterValues.Single(v => v.Encoding == SettingEncoding.OccupancyBroadcastChannel && v.PoleNumber == 2).GetValueInt32());
        }
    }
}
