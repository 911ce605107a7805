using System;
using System.Linq;
using System.Threading.Tasks;
using NConfigAccessPoint;
using Xunit;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// The NCONFIG jobs as the page calls them, in simulator mode, with the stand-in nConfig access point and its
    /// devices in range of the simulated adapter.
    /// </summary>
    [Collection("Redbox App")]
    public class NconfigStandInAccessPointTests : IDisposable
    {
        private readonly RedboxPage _page = new RedboxPage();
        private readonly AccessPoint _accessPoint = AccessPoint.WithDevices();

        public NconfigStandInAccessPointTests()
        {
            SimulatedPeripheral.PutInRange((MockBleAdapter)_page.App.GetAdapter(), _accessPoint);
        }

        public void Dispose()
        {
            _page.App.Ble.DisconnectAllAsync().Wait();
            _page.Dispose();
        }

        [Fact]
        public async Task ConstantsGet_SendsTheOccupancyAndDaylightTemplates()
        {
            await _page.Send("NCONFIG.Constants", "Get", new { });

            var templates = (await _page.WaitFor("constants"))["behaviorTemplates"];
            Assert.Equal("Occupancy", (string)templates["broadcastOccupancy"]["name"]);
            Assert.Equal(new[] { "On by", "Turn on to", "Off after" }, templates["broadcastOccupancy"]["controls"].Select(c => (string)c[0]));
            Assert.Equal("device", (string)templates["broadcastDaylighting"]["controls"][0][1]["type"]);
        }

        [Fact]
        public async Task ZonesGet_ListsTheDevicesBehindTheAccessPoint()
        {
            await _page.App.ProcessAsync("hybrid:0");

            await _page.Send("NCONFIG.Zones", "Get", new { accessPointId = AccessPoint.Id });
            await _page.WaitFor("nconfig.zone:discoveryComplete", 40);

            var devices = _page.ValuesOf("nconfig.zone:device").Select(v => v["device"]).ToList();
            Assert.Equal(_accessPoint.Devices.Select(d => d.Id.ToString()), devices.Select(d => (string)d["deviceId"]));
            Assert.True((bool)devices.Single(d => (string)d["deviceId"] == "00130011")["typeDigital"]);
        }

        [Fact]
        public async Task PhotoSensorOffsetsGetOffsetDevices_ListsTheFixtureFollowingThePhotocellWithItsOffset()
        {
            await _page.App.ProcessAsync("hybrid:0");

            await _page.Send("NCONFIG.PhotoSensorOffsets", "GetOffsetDevices", new { accessPointId = AccessPoint.Id, photocellId = "00130012", pole = 1 });

            var fixture = (await _page.WaitFor("photosensorOffset:updateOffsetDevicesList", 40)).Single();
            Assert.Equal("00130011", (string)fixture["deviceId"]);
            Assert.Equal(-200, (int)fixture["dimValue"]);
        }
    }
}
