using System;
using System.Linq;
using System.Threading.Tasks;
using NConfigAccessPoint;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// The NCONFIG jobs as the page calls them, in simulator mode, with the stand-in nConfig access point and its
    /// devices in range of the simulated adapter.
    /// </summary>
    [Collection("Redbox App")]
    public class NconfigStandInAccessPointTests : IDisposable
    {
        private const string Fixture = "00130011";
        private const string Sensor = "00130012";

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

        [Fact]
        public async Task BehaviorsSave_WritesTheBehaviorsThatGetCurrentReadsBack()
        {
            await _page.App.ProcessAsync("hybrid:0");
            var behaviors = JArray.Parse(@"[
                {'channelIndex':0,'behaviorType':'broadcastOccupancy','controllerZones':[{'behaviorValues':[6,0],'devicePoles':{'00130012':[0]}}],'outputZones':[{'behaviorValues':[1,50,8],'devicePoles':{'00130011':[0]}}]},
                {'channelIndex':1,'behaviorType':'broadcastDaylighting','controllerZones':[{'behaviorValues':[],'devicePoles':{'00130012':[1]}}],'outputZones':[{'behaviorValues':[9],'devicePoles':{'00130011':[0]}}]},
                {'channelIndex':2,'behaviorType':'switchControl','controllerZones':[{'behaviorValues':[],'devicePoles':{'00130014':[2]}}],'outputZones':[{'behaviorValues':[],'devicePoles':{'00130011':[0]}}]}]");

            await _page.Send("NCONFIG.Behaviors", "Save", new { accessPointId = AccessPoint.Id, behaviors, previouslySuccessfulDevices = new string[0] });
            await _page.WaitFor("nconfig.behaviors:updated", 60);
            while (_page.Received.TryDequeue(out _))
            {
            }
            await _page.Send("NCONFIG.Behaviors", "GetCurrent", new { accessPointId = AccessPoint.Id });

            var current = (await _page.WaitFor("nconfig.behaviors:updated", 40))["behaviors"];
            Assert.All(behaviors, b => Assert.Contains(current, c => JToken.DeepEquals(b, c)));
        }

        [Fact]
        public async Task PresetsGetPresets_AfterBehaviorsSaveMovedTheFixture_ShowsItOnItsNewChannel()
        {
            await _page.App.ProcessAsync("hybrid:0");
            await _page.Send("NCONFIG.Presets", "GetPresets", new { accessPointId = AccessPoint.Id });
            var behaviors = JArray.Parse(@"[{'channelIndex':2,'behaviorType':'switchControl','controllerZones':[{'behaviorValues':[],'devicePoles':{'00130013':[0]}}],'outputZones':[{'behaviorValues':[],'devicePoles':{'00130011':[0]}}]}]");
            await _page.Send("NCONFIG.Behaviors", "Save", new { accessPointId = AccessPoint.Id, behaviors, previouslySuccessfulDevices = new string[0] });
            await _page.WaitFor("nconfig.behaviors:updated", 60);
            while (_page.Received.TryDequeue(out _))
            {
            }

            await _page.Send("NCONFIG.Presets", "GetPresets", new { accessPointId = AccessPoint.Id });

            var scene = (await _page.WaitFor("sceneControlsLoaded", 40))["sceneDeviceList"].First()["scenes"].First();
            Assert.Equal(3, (int)scene["devicePoles"].Single()["channelNumber"]);
        }

        [Fact]
        public async Task ZonesGet_OfASecondAccessPoint_CountsItsOwnDevices()
        {
            var second = new Guid("00000000-0000-0000-0000-000000130002");
            SimulatedPeripheral.PutInRange((MockBleAdapter)_page.App.GetAdapter(), new AccessPoint("00130002", "Second zone", _accessPoint.Devices.Take(2).ToArray()), second);
            await _page.App.ProcessAsync("hybrid:0");
            await _page.Send("NCONFIG.Zones", "Get", new { accessPointId = AccessPoint.Id });
            await _page.WaitFor("nconfig.zone:discoveryComplete", 40);
            while (_page.Received.TryDequeue(out _))
            {
            }

            await _page.Send("NCONFIG.Zones", "Get", new { accessPointId = second });

            await _page.WaitFor("nconfig.zone:discoveryComplete", 40);
            var steps = _page.ValuesOf("nconfig.progress").Select(p => p["reports"]["readDeviceSettings"]).Where(r => (int)r["state"] == 1).Select(r => (int)r["progress"]);
            Assert.Equal(new[] { 0, 50, 100 }, steps.Distinct());
        }

        [Fact]
        public async Task TrimLevelsSaveTrim_WritesTheTrimsThatGetCurrentTrimDevicesReadsBack()
        {
            await _page.App.ProcessAsync("hybrid:0");

            await _page.Send("NCONFIG.TrimLevels", "SaveTrim", new
            {
                accessPointId = AccessPoint.Id,
                trimDevices = new[] { new { serialID = Fixture, maxValue = "85", minValue = "15", voltageType = "v3" } },
                isMaster = false
            });
            await RedboxPage.WaitUntil(() => _page.ValuesOf("nconfig.progress").Any(p => (int?)p["reports"]["writeDeviceSettings"]?["state"] == 3), 40);
            await _page.Send("NCONFIG.TrimLevels", "GetCurrentTrimDevices", new { accessPointId = AccessPoint.Id });

            var fixture = (await _page.WaitFor("devices:updated", 40))["devices"].Single();
            Assert.Equal(85.0, (double)fixture["maxLevel"]);
            Assert.Equal(15.0, (double)fixture["minLevel"]);
        }

        [Fact]
        public async Task DevicesUpdateLabelNames_RetriedWithEveryLabelSaved_CompletesAndSendsTheLabels()
        {
            await _page.App.ProcessAsync("hybrid:0");

            await _page.Send("NCONFIG.Devices", "UpdateLabelNames", new { accessPointId = AccessPoint.Id, deviceLabelsList = new JObject { [Fixture] = "Hall" }, previouslySuccessfulDevices = new[] { Fixture } });

            Assert.True((bool)(await _page.WaitFor("changeDeviceLabels:progressSaving", 40))["saveCompleted"]);
            await _page.WaitFor("zone:updateDeviceLabelNames");
        }

        [Fact]
        public async Task PhotocellsAdjust_StepsTheSetPointOfThePhotocell()
        {
            await _page.App.ProcessAsync("hybrid:0");

            await _page.Send("NCONFIG.Photocells", "Adjust", new { accessPointId = AccessPoint.Id, deviceId = Sensor, steps = 3 });

            Assert.Equal(4, (int)(await _page.WaitFor("photocellAdjustments", 40))[Sensor]["lightLevel"]);
            var sensor = _accessPoint.Devices.Single(d => d.Id.ToString() == Sensor);
            var setPoints = sensor.DefaultSettings.GetValues().Where(v => v.Type == SettingType.LightLevelSetPointAutomatic).ToList();
            Assert.NotEmpty(setPoints);
            Assert.All(setPoints, v => Assert.Equal(4, v.GetValueInt32()));
        }

        [Fact]
        public async Task ControlsTestScene_ReadsThePagesDeviceIds_AndSwitchesOffTheFixture_AndAnswersAnUnknownDeviceWithTheError()
        {
            await _page.App.ProcessAsync("hybrid:0");
            await _page.Send("NCONFIG.Controls", "GetControls", new { accessPointId = AccessPoint.Id });
            var channel = (await _page.WaitFor("controlsLoaded", 40))["control"]["devicePoles"].Single();
            Assert.Contains(channel["devices"], d => (string)d["deviceID"] == Fixture);

            await _page.Send("NCONFIG.Controls", "TestScene", new { controlPoles = channel, dimmingValue = 40, changeType = 2, accessPointId = AccessPoint.Id });
            while (_page.Received.TryDequeue(out _))
            {
            }
            await _page.Send("NCONFIG.Controls", "GetControls", new { accessPointId = AccessPoint.Id });

            Assert.Equal(0, (int)(await _page.WaitFor("controlsLoaded", 40))["control"]["dimState"]);

            await _page.Send("NCONFIG.Controls", "TestScene", new { controlPoles = new { devices = new[] { new { deviceID = "00139999", poleNumber = 1 } } }, dimmingValue = 40, changeType = 1, accessPointId = AccessPoint.Id });
            Assert.Equal("Test failed for the device -00139999", (string)(await _page.WaitFor("alert", 40))["message"]);
        }

        [Fact]
        public async Task ControlsTestScene_StepsASecondLevelFromTheLevelSetByTheFirst()
        {
            await _page.App.ProcessAsync("hybrid:0");
            await _page.Send("NCONFIG.Controls", "GetControls", new { accessPointId = AccessPoint.Id });
            var channel = (await _page.WaitFor("controlsLoaded", 40))["control"]["devicePoles"].Single();

            await _page.Send("NCONFIG.Controls", "TestScene", new { controlPoles = channel, dimmingValue = 40, changeType = 3, accessPointId = AccessPoint.Id });
            await _page.Send("NCONFIG.Controls", "TestScene", new { controlPoles = channel, dimmingValue = 70, changeType = 3, accessPointId = AccessPoint.Id });
            while (_page.Received.TryDequeue(out _))
            {
            }
            await _page.Send("NCONFIG.Controls", "GetControls", new { accessPointId = AccessPoint.Id });

            // The sensor's two relays do not dim and stay at 100, so the fixture at 70 gives (100 + 100 + 70) / 3.
            Assert.Equal(90, (int)(await _page.WaitFor("controlsLoaded", 40))["control"]["devicePoles"].Single()["dimmingValue"]);
        }
    }
}
