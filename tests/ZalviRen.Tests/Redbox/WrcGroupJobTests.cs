using System;
using System.Linq;
using System.Threading.Tasks;
using WrcStandIn;
using Xunit;
using ZalviRen.Redbox.Application.Controllers.WRC;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Network;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Helpers.PropertyValueConverters;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// The WRC jobs that go over Bluetooth mesh (provisioning, then the mesh proxy), as the page
    /// calls them, with two stand-in WRC devices in range of the simulated adapter.
    /// </summary>
    [Collection("Redbox App")]
    public class WrcGroupJobTests : IDisposable
    {
        private readonly RedboxPage _page = new RedboxPage();
        private readonly WrcStandInDevice[] _devices;

        public WrcGroupJobTests()
        {
            _page.App.ProcessAsync("hybrid:0").GetAwaiter().GetResult();
            _devices = new[] { _page.PutWrcDeviceInRange(1), _page.PutWrcDeviceInRange(2) };
        }

        public void Dispose()
        {
            _page.Dispose();
        }

        /// <summary>
        /// The group's record of a stand-in device, found by its mesh UUID.
        /// </summary>
        private WrcDevice RecordOf(WrcStandInDevice device)
        {
            return _page.App.Models.WrcDevices.SingleOrDefault(d => d.UUID == device.State.Uuid.BytesToHex());
        }

        private WrcStandInDevice Configurator => _devices.Single(d => d.State.IsConfigurator);

        private WrcStandInDevice Node => _devices.Single(d => !d.State.IsConfigurator);

        private static WrcTaskStatus FinalStatus(Newtonsoft.Json.Linq.JToken[] progress)
        {
            return progress.Last().Single()["status"].ToObject<WrcTaskStatus>();
        }

        [Fact]
        public async Task GroupsCreate_ProvisionsBothDevices_AndTheGroupComesBackWithThem()
        {
            var groupId = await _page.CreateWrcGroup(_devices);

            Assert.Equal(WrcTaskStatus.Succeeded, FinalStatus(_page.ValuesOf("wrc.groupCreate:progress")));
            Assert.All(_devices, d => Assert.Equal(groupId, RecordOf(d)?.GroupCloudId));
            Assert.Equal(Configurator.State.NetworkKey, Node.State.NetworkKey);
            Assert.Contains(Configurator.State.Nodes, n => n.Address == Node.State.UnicastAddress && n.Uuid.SequenceEqual(Node.State.Uuid));
            Assert.Equal(RegistrationConfirmedState.Confirmed, Node.State.Registration);
            Assert.All(_devices, d => Assert.Equal(BitConverter.GetBytes(123456), d.State.ConfigurationPasscode));
        }

        [Fact]
        public async Task GroupsSetNewPasscodeAndName_SetsTheNetworksPasscode_AndJoinsThePhone()
        {
            var device = _devices[0];
            device.State.StartNewNetwork();
            device.Advertise();

            await _page.Send("WRC.Groups", "SetNewPasscodeAndName", new { accessPointId = device.State.Id, networkSiteId = "0000", passcode = "123456", groupName = "Lab" });

            var result = await _page.WaitFor("wrc.group:passcodeVerification");
            Assert.Equal(BaseController.PasscodeResult.Succeeded, result["passcodeResult"].ToObject<BaseController.PasscodeResult>());
            Assert.Equal(BitConverter.GetBytes(123456), device.State.ConfigurationPasscode);
            Assert.Equal("Lab", device.State.SiteLabel);
            Assert.Equal((string)result["groupCloudId"], RecordOf(device).GroupCloudId);
        }

        [Fact]
        public async Task GroupsUpdateName_RelabelsEveryDevice()
        {
            var groupId = await _page.CreateWrcGroup(_devices);

            await _page.Send("WRC.Groups", "UpdateName", new { groupId, name = "Hall" });

            Assert.True((bool)(await _page.WaitFor("wrc.group:updateNameCompleted"))["updateSucceeded"]);
            Assert.All(_devices, d => Assert.Equal("Hall", d.State.SiteLabel));
            Assert.Equal("Hall", _page.App.Models.WrcGroups.ById(groupId).Name);
        }

        [Fact]
        public async Task GroupsUpdateName_WithANodeMissingFromTheDeviceTable_StillSucceeds()
        {
            var groupId = await _page.CreateWrcGroup(_devices);
            await _page.App.Models.WrcDevices.DeleteAsync(RecordOf(Node).CloudId, false);

            await _page.Send("WRC.Groups", "UpdateName", new { groupId, name = "Hall" });

            Assert.True((bool)(await _page.WaitFor("wrc.group:updateNameCompleted"))["updateSucceeded"]);
            Assert.All(_devices, d => Assert.Equal("Hall", d.State.SiteLabel));
        }

        [Fact]
        public async Task GroupsStartCurtsy_CurtsiesTheDevice_UntilStopCurtsy()
        {
            var groupId = await _page.CreateWrcGroup(_devices);
            var deviceId = RecordOf(Node).CloudId;

            var curtsying = _page.Send("WRC.Groups", "StartCurtsy", new { groupId, deviceId });
            await RedboxPage.WaitUntil(() => Node.State.Curtsies >= 2);
            await _page.Send("WRC.Groups", "StopCurtsy", new { groupId, deviceId });
            await curtsying;

            var curtsies = Node.State.Curtsies;
            await Task.Delay(2000);
            Assert.Equal(curtsies, Node.State.Curtsies);
            Assert.NotEmpty(_page.ValuesOf("wrc.group:curtsyStopped"));
        }

        [Fact]
        public async Task BehaviorsSave_MakesTheSwitchesPublishOnTheBehaviorsChannel()
        {
            var groupId = await _page.CreateWrcGroup(_devices);
            var poles = _devices.ToDictionary(d => RecordOf(d).CloudId, d => new[] { 0 });

            await _page.Send("WRC.Behaviors", "Save", new
            {
                groupId,
                behaviors = new[] { new { channelIndex = 0, behaviorType = "switchControl", controllerZones = new[] { new { behaviorValues = new int[0], devicePoles = poles } }, outputZones = new object[0] } }
            });

            Assert.Equal(WrcTaskStatus.Succeeded, FinalStatus(_page.ValuesOf("wrc.saveBehaviors:progress")));
            foreach (var device in _devices)
            {
                // Channel 1's group address.
                Assert.Equal(0xC000, device.State.Publications[(device.State.UnicastAddress, ModelId.GenericOnOffClient)]);
                Assert.Equal(0xC000, device.State.Publications[(device.State.UnicastAddress, ModelId.GenericLevelClient)]);
            }
        }

        [Fact]
        public async Task BehaviorsSave_LeavesTheDevicesOfAnotherGroupAlone()
        {
            var groupId = await _page.CreateWrcGroup(_devices[0]);
            await _page.Send("WRC.Groups", "Create", new { configurationPasscode = "123456", controlPasscode = "654321", name = "Hall", allowControlAccess = true, accessPointIds = new[] { _devices[1].State.Id } });
            await RedboxPage.WaitUntil(() => _page.ValuesOf("wrc.group:added").Length == 2, 60);
            await RedboxPage.WaitUntil(() => _page.App.Ble.ConnectedAccessPointId == Guid.Empty);
            var poles = new System.Collections.Generic.Dictionary<string, int[]> { [RecordOf(_devices[0]).CloudId] = new[] { 0 } };

            await _page.Send("WRC.Behaviors", "Save", new
            {
                groupId,
                behaviors = new[] { new { channelIndex = 0, behaviorType = "switchControl", controllerZones = new[] { new { behaviorValues = new int[0], devicePoles = poles } }, outputZones = new object[0] } }
            });

            var result = _page.ValuesOf("wrc.saveBehaviors:progress").Last().Single();
            Assert.Equal(WrcTaskStatus.Succeeded, result["status"].ToObject<WrcTaskStatus>());
            Assert.Equal(1, (int)result["counts"]["deviceCount"]);
            Assert.False(_devices[1].State.Publications.TryGetValue((_devices[1].State.UnicastAddress, ModelId.GenericOnOffClient), out var address) && address == 0xC000);
        }

        [Fact]
        public async Task SettingsSave_SetsTheDevicesTrims()
        {
            var groupId = await _page.CreateWrcGroup(_devices);
            var device = Node;

            await _page.Send("WRC.Settings", "Save", new { groupId, settings = new System.Collections.Generic.Dictionary<string, object> { [RecordOf(device).CloudId] = new { highEndTrim = 90, lowEndTrim = 10 } } });

            Assert.True((bool)(await _page.WaitFor("wrc.settings:saved"))["success"]);
            byte[] Trim(VendorModelCommandEnums.JalrotraLC get) => device.State.Settings[(device.State.UnicastAddress, ModelId.JalrotraLC, (byte)get)];
            Assert.Equal(90, PerceivedLightnessPercentageConverter.Instance.ToValue(Trim(VendorModelCommandEnums.JalrotraLC.HighEndTrimGet)));
            Assert.Equal(10, PerceivedLightnessPercentageConverter.Instance.ToValue(Trim(VendorModelCommandEnums.JalrotraLC.LowEndTrimGet)));
        }

        [Fact]
        public async Task DevicesDelete_ResetsOneDevice_AndRemovesItFromTheNetwork()
        {
            var groupId = await _page.CreateWrcGroup(_devices);
            var node = Node;

            await _page.Send("WRC.Devices", "Delete", new { groupId, deviceIds = new[] { RecordOf(node).CloudId } });

            Assert.Equal(WrcTaskStatus.Success, _page.ValuesOf("wrc.deviceDelete:progress").Last().Single()["status"].ToObject<WrcTaskStatus>());
            Assert.Null(RecordOf(node));
            Assert.NotNull(RecordOf(Configurator));
            await RedboxPage.WaitUntil(() => !node.State.NetworkStarted, 5);
            Assert.DoesNotContain(Configurator.State.Nodes, n => n.Uuid.SequenceEqual(node.State.Uuid));
        }

        [Fact]
        public async Task GroupsForceDeleteDevices_ResetsTheDevice_AndRemovesItFromTheNetwork()
        {
            var groupId = await _page.CreateWrcGroup(_devices);
            var node = Node;

            await _page.Send("WRC.Groups", "ForceDeleteDevices", new { groupId, deviceIds = new[] { RecordOf(node).CloudId } });

            Assert.Equal(WrcTaskStatus.Succeeded, (await _page.WaitFor("wrc.groups:forceDeleteDevicesCompleted"))["result"].ToObject<WrcTaskStatus>());
            Assert.Null(RecordOf(node));
            await RedboxPage.WaitUntil(() => !node.State.NetworkStarted, 5);
        }

        [Fact]
        public async Task DevicesProvisionDevices_AddsADevice_ToTheGroup()
        {
            var groupId = await _page.CreateWrcGroup(_devices[0]);

            await _page.Send("WRC.Devices", "ProvisionDevices", new { groupId, accessPointIds = new[] { _devices[1].State.Id } });

            Assert.Equal(WrcTaskStatus.Success, FinalStatus(_page.ValuesOf("wrc.provisionDevices:progress")));
            Assert.Equal(groupId, RecordOf(_devices[1]).GroupCloudId);
            Assert.Equal(_devices[0].State.NetworkKey, _devices[1].State.NetworkKey);
        }

        [Fact]
        public async Task GroupsDelete_LeavesNoGroup_NorADeviceInTheNetwork()
        {
            var groupId = await _page.CreateWrcGroup(_devices);

            await _page.Send("WRC.Groups", "Delete", new { groupId });

            Assert.Equal(WrcTaskStatus.Succeeded, FinalStatus(_page.ValuesOf("wrc.groupDelete:progress")));
            Assert.DoesNotContain(_page.App.Models.WrcGroups, g => g.CloudId == groupId);
            Assert.All(_devices, d => Assert.Null(RecordOf(d)));
            await RedboxPage.WaitUntil(() => _devices.All(d => !d.State.NetworkStarted), 5);
        }

        [Fact]
        public async Task FirmwareUpdateGroupDevice_BringsAProvisionedDeviceToTheServedApplicationAndStack()
        {
            await RedboxPage.WaitUntil(() => _page.App.CloudHealthMonitor.CurrentHealth != ConnectivityHealth.Unknown);
            await _page.Send("WRC.Firmware", "Download", new { });
            await _page.WaitFor("wrc.firmware:downloaded");
            var groupId = await _page.CreateWrcGroup(_devices);
            var record = RecordOf(Node);

            await _page.Send("WRC.Firmware", "UpdateGroupDevice", new { groupId, deviceId = record.CloudId });

            var progress = _page.ValuesOf("wrc.firmwareDeviceUpdate:progress").Last();
            Assert.Equal(new[] { WrcFirmwareStatus.Succeeded, WrcFirmwareStatus.Succeeded }, progress.Select(p => p["status"].ToObject<WrcFirmwareStatus>()));
            Assert.Equal(new byte[] { 2, 0, 0 }, Node.State.AppVersion);
            Assert.Equal(new byte[] { 1, 1, 0 }, Node.State.StackVersion);
            Assert.Equal(new Version(1, 1, 0), _page.App.Models.WrcDevices.ById(record.CloudId).StackVersion);
        }
    }
}
