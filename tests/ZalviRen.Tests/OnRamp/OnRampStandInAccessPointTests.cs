using System;
using System.Linq;
using System.Threading.Tasks;
using NConfigAccessPoint;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using OnRampApp = ZalviRen.OnRamp.Application.App;

namespace ZalviRen.Tests.OnRamp
{
    /// <summary>
    /// The OnRamp program as it starts on a phone (the real MainActivity on the Android stand-in), with the stand-in
    /// access point and its devices in range of the Android stand-in's Bluetooth and this test playing the page.
    /// </summary>
    [Collection("OnRamp App")]
    public class OnRampStandInAccessPointTests : IDisposable
    {
        private const string Fixture = "00130011";
        private const string Sensor = "00130012";
        private const string ScenePod = "00130013";
        private const string GraphicPod = "00130014";

        private readonly AccessPoint _accessPoint = AccessPoint.WithDevices();
        private readonly AndroidPeripheral _inRange;
        private readonly OnRampPage _page;

        public OnRampStandInAccessPointTests()
        {
            _inRange = AndroidPeripheral.PutInRange(_accessPoint);
            _page = new OnRampPage();
        }

        public void Dispose()
        {
            Send("AccessPoints", "StopScanning", new { });
            OnRampApp.GetInstance.BleResetClientAsync().Wait();
            _inRange.Dispose();
        }

        private void Send(string controller, string action, object parameters)
        {
            _page.Sends(new JArray { new JArray(controller, action, JObject.FromObject(parameters)) }.ToString());
        }

        /// <summary>
        /// The values the page has received on the route so far.
        /// </summary>
        private JToken[] ValuesOf(string route)
        {
            var prefix = "comm.receive(\"" + route + "\", ";
            return _page.Received.Where(s => s.StartsWith(prefix)).Select(s => JToken.Parse(s.Substring(prefix.Length, s.Length - prefix.Length - 1))).ToArray();
        }

        private async Task<JToken> WaitFor(string route, Func<JToken, bool> condition = null, int seconds = 30)
        {
            for (var waited = 0; waited < seconds * 10; waited++)
            {
                var value = ValuesOf(route).FirstOrDefault(v => condition == null || condition(v));
                if (value != null)
                {
                    return value;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException($"\"{route}\" did not reach the page within {seconds} s");
        }

        /// <summary>
        /// The page scans, and then opens the zone of the access point it found.
        /// </summary>
        private async Task OpenZone()
        {
            Send("AccessPoints", "StartScanning", new { });
            await WaitFor("accessPoints", v => v.Any(ap => (Guid)ap["id"] == AccessPoint.Id));
            Send("Zones", "Get", new { accessPointId = AccessPoint.Id });
            await WaitFor("zone:discoveryComplete");
        }

        [Fact]
        public async Task ZonesGet_ListsTheDevicesBehindTheAccessPoint()
        {
            await OpenZone();

            var devices = ValuesOf("zone:device").Select(v => v["zoneDevice"]).ToList();
            Assert.Equal(_accessPoint.Devices.Select(d => d.Id.ToString()), devices.Select(d => (string)d["deviceId"]));
            var fixture = devices.Single(d => (string)d["deviceId"] == Fixture);
            Assert.True((bool)fixture["capabilities"]["isDimmable"]);
            Assert.True((bool)devices.Single(d => (string)d["deviceId"] == GraphicPod)["capabilities"]["isGraphicWallpod"]);
        }

        [Fact]
        public async Task DevicesUpdateLabelNames_WritesLabelsThatGetLabelsReadsBack_AndReportsAnUnknownDeviceAsFailed()
        {
            await OpenZone();

            Send("Devices", "UpdateLabelNames", new
            {
                accessPointId = AccessPoint.Id,
                deviceLabelsList = new JObject { [Fixture] = "Desk light", [Sensor] = "Hall sensor", ["00139999"] = "Nobody" },
                previouslySuccessfulDevices = new string[0]
            });
            var progress = await WaitFor("changeDeviceLabels:progressSaving", v => (bool)v["completed"]);
            Assert.Equal(new[] { "00139999" }, progress["failedDevices"].Values<string>());

            Send("Devices", "GetLabels", new { accessPointId = AccessPoint.Id });
            var labels = (await WaitFor("labelsLoded"))["devices"].SelectMany(g => g["devices"]).ToDictionary(d => (string)d["deviceId"], d => (string)d["label"]);
            Assert.Equal("Desk light", labels[Fixture]);
            Assert.Equal("Hall sensor", labels[Sensor]);
            Assert.Equal("Stand-in zone", labels[_accessPoint.SerialId.ToString()]);
        }

        [Fact]
        public async Task DevicesUpdateLabelNames_WhenEveryLabelWasSavedBefore_ReportsCompletion()
        {
            await OpenZone();

            Send("Devices", "UpdateLabelNames", new
            {
                accessPointId = AccessPoint.Id,
                deviceLabelsList = new JObject { [Fixture] = "Desk light" },
                previouslySuccessfulDevices = new[] { Fixture }
            });
            await WaitFor("changeDeviceLabels:progressSaving", v => (bool)v["completed"]);
        }

        [Fact]
        public async Task BehaviorsSave_WritesTheDimmingAdjustmentToTheFixtureOfTheGroup_WhichGetCurrentReadsBack()
        {
            await OpenZone();

            Send("Behaviors", "Save", new
            {
                accessPointId = AccessPoint.Id,
                behaviorGroups = new[]
                {
                    new
                    {
                        behaviors = new { occupancy = new { values = new[] { 6 } }, dimming = new { values = new[] { 50, 4 } } },
                        poles = new JObject { [Fixture] = new JArray(0), [Sensor] = new JArray(0) },
                        deletedDevices = new { },
                        wallPodButtonModes = new int[0]
                    }
                },
                previouslySuccessfulDevices = new string[0]
            });
            var progress = await WaitFor("behaviors:progressSaving", v => (bool)v["saveComplete"], 60);

            Assert.False((bool)progress["discoveryFailed"]);
            var settings = _accessPoint.Devices.Single(d => d.Id.ToString() == Fixture).DefaultSettings.GetValues();
            Assert.Equal(50, settings.Single(v => v.Type == SettingType.TimeClockFadeLevel).GetValueInt32());
            Assert.Equal(3, settings.Single(v => v.Type == SettingType.TimeClockMode).GetValueInt32());

            Send("Behaviors", "GetCurrent", new { accessPointId = AccessPoint.Id });
            var group = (await WaitFor("behaviors"))["behaviours"].First(g => g["poles"][Fixture] != null);
            Assert.Equal(new[] { 50, 4 }, group["behaviors"]["dimmingAdjustments"]["values"].Values<int>());
        }

        [Fact]
        public async Task BehaviorsSave_WithOneGroup_MarksEveryLaterLineOfTheGraphicPodUnused()
        {
            await OpenZone();

            Send("Behaviors", "Save", new
            {
                accessPointId = AccessPoint.Id,
                behaviorGroups = new[] { new { behaviors = new { }, poles = new JObject { [GraphicPod] = new JArray(0) }, deletedDevices = new { }, wallPodButtonModes = new int[0] } },
                previouslySuccessfulDevices = new string[0]
            });
            await WaitFor("behaviors:progressSaving", v => (bool)v["saveComplete"], 60);

            var file = GfxWallPodFile.FromBytes(_accessPoint.Devices.Single(d => d.Id.ToString() == GraphicPod).GetFile("virtdev.bin"), false);
            Assert.Equal(new[] { GfxWallPodType.Relay, GfxWallPodType.Unused, GfxWallPodType.Unused, GfxWallPodType.Unused }, file.WallPods.Select(l => l.WallPodType));
        }

        [Fact]
        public async Task TrimLevelsSaveTrim_WritesTheFixturesHighAndLowEndTrims()
        {
            await OpenZone();

            Send("TrimLevels", "SaveTrim", new
            {
                accessPointId = AccessPoint.Id,
                trimDevice = new[] { new { serialID = Fixture, maxValue = "90", minValue = "12", voltageType = "v3", screenID = "s1" } },
                previouslySuccessfulDevices = new string[0]
            });
            await WaitFor("trimLevels:progressSaving", v => (bool)v["isComplete"]);

            var trims = _accessPoint.Devices.Single(d => d.Id.ToString() == Fixture).MasterSettings.GetValues();
            Assert.Equal(90, trims.Single(v => v.Type == SettingType.HighEndTrim).GetValueInt32());
            Assert.Equal(12, trims.Single(v => v.Type == SettingType.LowEndTrim).GetValueInt32());
        }

        [Fact]
        public async Task PresetsSave_WritesTheSceneFileOfTheGraphicPodsButton_AndTheSceneOfTheSceneSelectorsButton()
        {
            await OpenZone();

            Send("Presets", "Save", new
            {
                accessPointId = AccessPoint.Id,
                sceneDeviceList = new[] { GraphicPod, ScenePod }.Select(pod => new
                {
                    deviceID = pod, deviceName = "pod", isChecked = true,
                    scenes = new[] { new { sceneID = 0, sceneName = "Meeting", buttonID = 1, isConfigured = true, isSceneChanged = true,
                        devicePoles = new[] { new { devicePoleID = 1, dimmingValue = 60, isSelected = true, channelNumber = 1 } } } }
                }),
                previouslySuccessfulDevices = new string[0]
            });
            var progress = await WaitFor("presets:progressSaving", v => (bool)v["completed"]);

            Assert.Empty(progress["failedDevices"]);
            var file = SceneFile.FromBytes(_accessPoint.Devices.Single(d => d.Id.ToString() == GraphicPod).GetFile("scene1.bin"));
            Assert.Equal("Meeting", file.GetSceneLabel());
            Assert.Equal(60, file.Lines.SelectMany(l => l.GetLocalPresetAtoms()).Single().DimLevel);
            var sceneLine = new SceneLine(_accessPoint.Devices.Single(d => d.Id.ToString() == ScenePod).GetSceneLines(0).Single().ToArray());
            Assert.Equal(60, sceneLine.GetLocalPresetAtoms().Single().DimLevel);
        }

        [Fact]
        public async Task PresetsSave_WithNoSceneChanged_ReportsCompletion()
        {
            await OpenZone();

            Send("Presets", "Save", new
            {
                accessPointId = AccessPoint.Id,
                sceneDeviceList = new[] { new { deviceID = GraphicPod, deviceName = "pod", isChecked = true,
                    scenes = new[] { new { sceneID = 0, sceneName = "Meeting", buttonID = 1, isConfigured = true, isSceneChanged = false, devicePoles = new object[0] } } } },
                previouslySuccessfulDevices = new string[0]
            });
            await WaitFor("presets:progressSaving", v => (bool)v["completed"]);
        }

        [Fact]
        public async Task PhotoSensorOffsetsSaveOffsetDevices_WritesTheOffsetThatGetOffsetDevicesListsForTheFixtureFollowingThePhotocell()
        {
            await OpenZone();

            Send("PhotoSensorOffsets", "SaveOffsetDevices", new
            {
                accessPointId = AccessPoint.Id, photocellId = Sensor, pole = 0,
                offsetChanges = new[] { new { deviceId = Fixture, pole = 1, dimValue = -20 } },
                previouslySuccessfulDevices = new string[0]
            });
            await WaitFor("photosensorOffset:progressSaving", v => (bool)v["isComplete"]);
            Send("PhotoSensorOffsets", "GetOffsetDevices", new { accessPointId = AccessPoint.Id, photocellId = Sensor, pole = 0 });

            var fixture = (await WaitFor("photosensorOffset:updateOffsetDevicesList")).Single();
            Assert.Equal(Fixture, (string)fixture["deviceId"]);
            Assert.Equal(-20, (int)fixture["dimValue"]);
        }

        [Fact]
        public async Task ControlsTestScene_SwitchesOffTheFixtureThatGetControlsListsOnTheChannelItTracks_AndAnswersAnUnknownDeviceWithTheError()
        {
            await OpenZone();
            Send("Controls", "GetControls", new { accessPointId = AccessPoint.Id });
            var channel = (await WaitFor("controlsLoaded"))["item"]["devicePoles"].Single(p => p["devices"].Any(d => (string)d["deviceID"] == Fixture));
            Assert.Equal(1, (int)channel["channelNumber"]);

            Send("Controls", "TestScene", new { controlPoles = channel, dimmingValue = 40, changeType = 1, accessPointId = AccessPoint.Id });
            await WaitFor("controls:updateButtonStatus", v => !(bool)v["showSpinner"]);
            Send("Controls", "GetControls", new { accessPointId = AccessPoint.Id });

            await WaitFor("controlsLoaded", v => (int)v["item"]["dimState"] == (int)ControlState.Off, 40);

            Send("Controls", "TestScene", new { controlPoles = new { devices = new[] { new { deviceID = "00139999", poleNumber = 1 } } }, dimmingValue = 40, changeType = 1, accessPointId = AccessPoint.Id });
            Assert.Equal("Test failed for the device -00139999", (string)(await WaitFor("alert"))["message"]);
        }
    }
}
