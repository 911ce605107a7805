using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Redbox.Application;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// nLight AIR jobs on the simulated site, driven as the page drives them through
    /// App.ProcessAsync after sign-in and Sites.StartCommissioning; the simulated devices answer
    /// from their own state, so each test asserts on what the program makes of those answers.
    /// </summary>
    [Collection("Redbox App")]
    public class SimulatedSiteTests : IDisposable
    {
        private readonly RedboxPage _page = new RedboxPage();
        private App App => _page.App;

        public void Dispose()
        {
            _page.Dispose();
        }

        private static string SimulatedDevice(string label)
        {
            return Configuration.Mocks.FakeDevices.First(d => d.Label == label).CloudId;
        }

        private static string OpenOffice => Configuration.Mocks.FakeGroups.First(g => g.Name == "Open Office").CloudId;

        /// <summary>
        /// Starts a scan, as AccessPoints.Refresh does on the page, so the access points' scan
        /// responses are at hand.
        /// </summary>
        private async Task<string> StartCommissioningAndScan()
        {
            var siteId = await _page.SignInAndStartCommissioning();
            await _page.Send("AccessPoints", "Refresh", new { });
            await _page.WaitFor("accessPoints");
            await Task.Delay(1500);
            return siteId;
        }

        [Fact]
        public async Task GroupsAddDevice_CommissionsTheUnassignedDevice_WithItsAdvertisedMacAndANewAddress()
        {
            await StartCommissioningAndScan();
            var unassigned = SimulatedDevice("Fixture 3");

            await _page.Send("Groups", "AddDevice", new { accessPointId = unassigned, groupKey = OpenOffice, x = 3, y = 0 });

            var lists = _page.ValuesOf("devices:updated").SelectMany(l => l);
            var device = lists.Single(d => (string)d["label"] == "1A04_Open Office");
            Assert.Equal(OpenOffice, (string)device["groupId"]);
            Assert.EndsWith("1A04", (string)device["name"]);
            Assert.Empty(_page.ValuesOf("alert"));

            // Removed before any commissioning, the device still advertises for the program to find.
            await _page.Send("AccessPoints", "StopCurtsy", new { accessPointId = unassigned });
            var removal = _page.Send("Groups", "RemoveDevice", new { deviceKey = (string)device["id"] });
            Assert.Equal((string)device["id"], (string)(await _page.WaitFor("devices:deleted", 30))[0]);
            await removal;
        }

        [Fact]
        public async Task GroupsHealthCheckDevices_ReadsEveryLinePoweredDevice()
        {
            await _page.SignInAndStartCommissioning();

            var job = _page.Send("Groups", "HealthCheckDevices", new { groupKey = OpenOffice });

            // An unanswered health read waits out its 5 s timeout, so three answered reads end well before.
            await _page.WaitFor("groupDevices:healthProgress");
            var reading = Stopwatch.StartNew();
            await _page.WaitFor("groupDevices:healthCheckCompleted");
            Assert.True(reading.Elapsed < TimeSpan.FromSeconds(4), $"the health reads took {reading.Elapsed}");
            await job;
            var progress = _page.ValuesOf("groupDevices:healthProgress").Select(p => p["reports"]["deviceProgression"]).ToArray();
            Assert.Equal(new[] { 0, 33, 66, 100 }, progress.Where(p => (int)p["state"] == 1).Select(p => (int)p["progress"]).ToArray());
            Assert.Equal((int)ProgressState.Succeeded, (int)progress.Last()["state"]);
        }

        [Fact]
        public async Task AConnectionAfterBasicCommission_RunsAFreshKeyExchange_SoDiscoverReachesTheGroup()
        {
            await _page.SignInAndStartCommissioning();

            await _page.Send("Groups", "BasicCommission", new { groupKey = OpenOffice, connectToGroupMonitor = true, intentForTryAnyDevice = "" });
            await _page.Send("Groups", "Discover", new { groupKey = OpenOffice, connectToGroupMonitor = false, intentForTryAnyDevice = "" });

            Assert.Equal(OpenOffice, (string)await _page.WaitFor("groups:discoverCompleted", 30));
        }

        [Fact]
        public async Task SettingsAdjustVoltageTrim_ReachesTheFixture_AndIsReadBack()
        {
            await StartCommissioningAndScan();
            var fixture = SimulatedDevice("Fixture 1");

            await _page.Send("Settings", "AdjustVoltageTrim", new { deviceKeys = new[] { fixture }, lowEndVoltageTrim = 15, highEndVoltageTrim = 90 });

            // Each trim is written into the master settings read back from the fixture, so the
            // second write keeps the first.
            var master = App.AppSimulatorManager.DeviceSimulators[new Guid(fixture)].ToDevice().MasterSettingsPayload.GetValues();
            Assert.Equal(90, master.Single(v => v.Encoding == SettingEncoding.TrimVoltageHighEnd).GetValueInt32());
            Assert.Equal(15, master.Single(v => v.Encoding == SettingEncoding.TrimVoltageLowEnd).GetValueInt32());
        }

        [Fact]
        public async Task PhotocellsAdjust_ThenAutoAdjust_ReportTheSetPointTheSensorHolds()
        {
            await StartCommissioningAndScan();
            var sensor = SimulatedDevice("Sensor 1");

            await _page.Send("Photocells", "Adjust", new { groupKey = OpenOffice, deviceKeys = new[] { sensor }, newSetPoint = 40 });
            var adjusted = (await _page.WaitFor("photocellAdjustments", 30))[sensor];
            Assert.Equal(40, (int)adjusted["currentSetPoint"]);
            Assert.Equal(100, (int)adjusted["outputLevel"]);

            // The calibration sets the point to the daylight the sensor measures at full output.
            await _page.Send("Photocells", "AutoAdjust", new { groupKey = OpenOffice, deviceKeys = new[] { sensor } });
            await RedboxPage.WaitUntil(() => _page.ValuesOf("photocellAdjustments").Length > 1, 40);
            var calibrated = _page.ValuesOf("photocellAdjustments")[1][sensor];
            Assert.Equal(50, (int)calibrated["currentSetPoint"]);
        }

        [Fact]
        public async Task EdgeDevicesCommission_ThenGroupNetworkAddPingAndRemove_NetworkTheGroupThroughTheEdgeDevice()
        {
            var siteId = await StartCommissioningAndScan();

            await _page.Send("EdgeDevices", "Commission", new { accessPointId = SimulatedDevice("Edge 1"), siteKey = siteId, selectedChannel = 1, deviceName = "Edge A" });
            var edgeDevice = (await _page.WaitFor("edgeDevices:updated", 30)).Single();
            Assert.Equal("Edge A", (string)edgeDevice["label"]);

            await _page.Send("GroupNetwork", "Add", new { groupKey = OpenOffice, edgeDeviceKey = (string)edgeDevice["cloudId"] });
            Assert.Equal(0, (int)(await _page.WaitFor("groupNetwork:addCompleted", 30))["status"]);
            Assert.All(App.Models.Devices.ToList(), d => Assert.True(d.IsNetworked));

            await _page.Send("EdgeDevices", "PingAllDevices", new { edgeDeviceKey = (string)edgeDevice["cloudId"] });
            var pings = (await _page.WaitFor("edgeDevice:pingResults")).SelectTokens("$.*.*").ToList();
            Assert.Equal(3, pings.Count);
            Assert.All(pings, p => Assert.True((bool)p["pingTestPassed"]));

            await _page.Send("GroupNetwork", "Remove", new { groupKey = OpenOffice });
            Assert.Equal(0, (int)(await _page.WaitFor("groupNetwork:removeCompleted", 30))["status"]);
        }

        [Fact]
        public async Task SitesRecoverGroupDevice_ResetsTheGroupThroughItsMaster()
        {
            await StartCommissioningAndScan();

            await _page.Send("Sites", "RecoverGroupDevice", new { accessPointId = SimulatedDevice("Fixture 1") });

            Assert.Equal("Decommission succeeded", (string)(await _page.WaitFor("alert", 40))["message"]);
        }

        [Fact]
        public async Task GroupsSetRepeater_MakesTheFixtureARepeater_AsItsNetworkPingReports()
        {
            await _page.SignInAndStartCommissioning();
            var fixture = SimulatedDevice("Fixture 2");
            await _page.Send("Groups", "ConnectToActiveState", new { groupKey = OpenOffice });
            await Task.Delay(5000);

            await _page.Send("Groups", "SetRepeater", new { deviceKey = fixture });

            var status = await _page.WaitFor("device:repeaterInfo");
            Assert.Equal(fixture, (string)status["deviceId"]);
            Assert.True((bool)status["isRepeater"]);
            await _page.Send("Groups", "DisconnectFromActiveState", new { });
        }

        [Fact]
        public async Task ClsAccessPointsStopScanning_AfterTheScanningRunEnded_IsNotRefused()
        {
            await App.ProcessAsync("hybrid:0");
            var scanning = _page.Send("CLS.AccessPoints", "StartContinuousScanning", new { });
            await RedboxPage.WaitUntil(() => App.Ble.Adapter.IsScanning);
            await _page.Send("CLS.AccessPoints", "StopScanning", new { });
            await scanning;

            await _page.Send("CLS.AccessPoints", "StopScanning", new { });
        }

        [Fact]
        public async Task ClsDevicesUpdate_GivesTheLabelToTheOtherRecordsOfTheSameMac()
        {
            await _page.SignInAndStartCommissioning();
            await _page.Send("Groups", "Select", new { groupKey = OpenOffice });
            var stored = App.Models.Devices.ById(SimulatedDevice("Fixture 2"));
            var twin = await App.Models.Devices.AddAsync(new Device
            {
                SiteCloudId = stored.SiteCloudId, GroupCloudId = stored.GroupCloudId, MacId = stored.MacId, Label = "old",
                ModelNameAndDateCodePayload = stored.ModelNameAndDateCodePayload, CapabilitiesPayload = stored.CapabilitiesPayload,
                DefaultSettingsPayload = stored.DefaultSettingsPayload, MasterSettingsPayload = stored.MasterSettingsPayload
            });

            await _page.Send("CLS.Devices", "Update", new { device = new { id = stored.CloudId, label = "Stairs", siteId = stored.SiteCloudId, groupId = stored.GroupCloudId, details = new { } } });

            Assert.Equal("Stairs", App.Models.Devices.ById(twin.CloudId).Label);
        }

        [Fact]
        public async Task SettingsAdjustDigitalTrim_AnswersItsProgressToCompletion_AndGroupsSelectHoldsTheNewTrims()
        {
            await StartCommissioningAndScan();
            var fixtures = new[] { SimulatedDevice("Fixture 1"), SimulatedDevice("Fixture 2") };

            await _page.Send("Settings", "AdjustDigitalTrim", new { deviceKeys = fixtures, highEndTrimDigital = 8200, lowEndTrimDigital = 450 });

            var progress = _page.ValuesOf("settings:progressSaving").Last();
            Assert.True((bool)progress["allSettingsSuccessful"]);
            Assert.Equal(100, (int)progress["currentProgress"]);
            await _page.Send("Groups", "Select", new { groupKey = OpenOffice });
            var master = App.Models.Devices.ById(fixtures[0]).MasterSettingsPayload.GetValues();
            Assert.Equal(8200, master.Single(v => v.Encoding == SettingEncoding.TrimDigitalHighEnd).GetValueInt32());
            Assert.Equal(450, master.Single(v => v.Encoding == SettingEncoding.TrimDigitalLowEnd).GetValueInt32());
        }

        [Fact]
        public async Task BehaviorsSave_WritesOccupancyDaylightingAndTheAddedSwitchsControl_AndGroupsSelectReadsThemBack()
        {
            await StartCommissioningAndScan();
            // The switch joins the group first; its button's control is kept in the fixtures' trigger effects.
            await _page.Send("Groups", "AddDevice", new { accessPointId = SimulatedDevice("Switch 1"), groupKey = OpenOffice, x = 3, y = 0 });
            await _page.Send("AccessPoints", "StopCurtsy", new { accessPointId = SimulatedDevice("Switch 1") });
            var added = (string)_page.ValuesOf("devices:updated").SelectMany(l => l).Single(d => (string)d["label"] == "1A06_Open Office")["id"];
            var behaviors = JArray.Parse(("[{'channelIndex':0,'behaviorType':'broadcastOccupancy','controllerZones':[{'behaviorValues':[4,3,1],'devicePoles':{'S':[0]}}]," +
                "'outputZones':[{'behaviorValues':[1,80,20,6,0,0],'devicePoles':{'F1':[0],'F2':[0]}}]}," +
                "{'channelIndex':1,'behaviorType':'broadcastDaylighting','controllerZones':[{'behaviorValues':[],'devicePoles':{'S':[0]}}]," +
                "'outputZones':[{'behaviorValues':[13],'devicePoles':{'F1':[0],'F2':[0]}}]}," +
                "{'channelIndex':-1,'behaviorType':'switchControl','controllerZones':[{'behaviorValues':[],'devicePoles':{'SW':[0]}}]," +
                "'outputZones':[{'behaviorValues':[1],'devicePoles':{'F1':[0],'F2':[0]}}]}]")
                .Replace("'S'", $"'{SimulatedDevice("Sensor 1")}'").Replace("'SW'", $"'{added}'")
                .Replace("'F1'", $"'{SimulatedDevice("Fixture 1")}'").Replace("'F2'", $"'{SimulatedDevice("Fixture 2")}'"));

            await _page.Send("Behaviors", "Save", new { groupKey = OpenOffice, behaviors, previouslySuccessfulDevices = new string[0], connectToGroupMonitor = true, intentForTryAnyDevice = "", standardBehaviorName = "" });
            await _page.WaitFor("behaviors:updated", 40);
            await _page.Send("Groups", "Select", new { groupKey = OpenOffice });
            await RedboxPage.WaitUntil(() => _page.ValuesOf("behaviors:updated").Length == 2);

            var readBack = _page.ValuesOf("behaviors:updated")[1]["behaviors"];
            Assert.True(JToken.DeepEquals(behaviors, readBack), readBack.ToString());
        }

        [Fact]
        public async Task BehaviorReconstruction_SkipsASceneLinkFromAButtonWithoutALevel_AndKeepsTheOthers()
        {
            await _page.SignInAndStartCommissioning();
            var sceneSwitch = App.AppSimulatorManager.DeviceSimulators[new Guid(SimulatedDevice("Switch 1"))].ToDevice();
            var fixture = App.AppSimulatorManager.DeviceSimulators[new Guid(SimulatedDevice("Fixture 1"))].ToDevice();
            sceneSwitch.TriggerEffectAssociationCollection = new TriggerEffectCollection(sceneSwitch.MultipliedTriggerEffectCapacity);
            var scene = EffectsPayload.FromValues(new[] { Effect.FromValues(EffectType.ScenePressed) });
            fixture.TriggerEffectAssociationCollection = new TriggerEffectCollection(fixture.MultipliedTriggerEffectCapacity)
            {
                DeviceTriggerEffectAssociation.FromValues(sceneSwitch.NetworkAddress.ToDeviceId(), 4, 0, scene),
                DeviceTriggerEffectAssociation.FromValues(sceneSwitch.NetworkAddress.ToDeviceId(), 1, 0, scene)
            };

            var behaviors = new System.Collections.Generic.List<Device> { sceneSwitch, fixture }.ReconstructBehaviors();

            var preset = Assert.Single(behaviors.OfType<ControllerAndOutputBehavior>(), b => b.Type == BehaviorType.PresetScene);
            Assert.Equal(new[] { 1 }, preset.ControllerZones.Single().DevicePoles[sceneSwitch.CloudId]);
            Assert.Equal(new[] { 66, 0 }, preset.OutputZones.Single().BehaviorValues);
        }

        [Fact]
        public async Task FirmwareRunUpdate_BringsEachFixtureOfTheGroupToTheServedVersion()
        {
            await StartCommissioningAndScan();
            var served = (string)(await _page.WaitFor("firmware:downloaded")).First(f => (int)f["firmwareType"] == 1)["version"];
            await _page.Send("Groups", "Select", new { groupKey = OpenOffice });

            var job = _page.Send("Firmware", "RunUpdate", new { groupKey = OpenOffice, firmwareType = 1 });

            // The deploy ends once the group master reports the check-ins, not after the 5 minutes
            // the program waits for them.
            await RedboxPage.WaitUntil(() => _page.ValuesOf("firmware:updateStatus").Any(s => (int)s["state"] == (int)FirmwareUploadState.Completed), 60);
            await job;
            foreach (var fixture in new[] { "Fixture 1", "Fixture 2" })
            {
                var versions = App.AppSimulatorManager.DeviceSimulators[new Guid(SimulatedDevice(fixture))].ToDevice().FirmwareVersionPayload;
                Assert.Equal(served, versions.GetValue(VersionType.Res7Rev3App));
            }
        }
    }
}
