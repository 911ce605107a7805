using System;
using System.Linq;
using System.Threading.Tasks;
using WrcStandIn;
using Xunit;
using ZalviRen.Redbox.Application.Controllers.WRC;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Utils.Network;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// The WRC jobs that talk to a device's configuration service, as the page calls them, with
    /// stand-in WRC devices in range of the simulated adapter.
    /// </summary>
    [Collection("Redbox App")]
    public class WrcDeviceJobTests : IDisposable
    {
        private static readonly byte[] Passcode123456 = BitConverter.GetBytes(123456);

        private readonly RedboxPage _page = new RedboxPage();

        public void Dispose()
        {
            _page.Dispose();
        }

        private WrcStandInDevice PutInRange(int number)
        {
            return _page.PutWrcDeviceInRange(number);
        }

        private static Task WaitUntil(Func<bool> condition, int seconds = 30)
        {
            return RedboxPage.WaitUntil(condition, seconds);
        }

        [Fact]
        public async Task AccessPointsStartCurtsy_CurtsiesTheDevice_UntilStopCurtsy()
        {
            await _page.App.ProcessAsync("hybrid:0");
            var device = PutInRange(1);

            // StartCurtsy runs until the curtsy is stopped.
            var curtsying = _page.Send("WRC.AccessPoints", "StartCurtsy", new { id = device.State.Id });
            await WaitUntil(() => device.State.Curtsies >= 2);
            await _page.Send("WRC.AccessPoints", "StopCurtsy", new { id = device.State.Id });

            await curtsying;
            await _page.WaitFor("wrc.accessPoints:curtsyStopped");
            var curtsies = device.State.Curtsies;
            await Task.Delay(2000);
            Assert.Equal(curtsies, device.State.Curtsies);
            Assert.Empty(_page.ValuesOf("wrc.accessPoints:curtsyError"));
        }

        [Fact]
        public async Task AccessPointsReset_RestoresTwoDevicesDefaults_AndCountsThem()
        {
            await _page.App.ProcessAsync("hybrid:0");
            var devices = new[] { PutInRange(1), PutInRange(2) };
            foreach (var device in devices)
            {
                device.State.TrySetPasscode(Passcode123456, true);
                device.Advertise();
            }

            await _page.Send("WRC.AccessPoints", "Reset", new { ids = devices.Select(d => d.State.Id) });

            var summary = await WaitForResetSummary();
            Assert.Equal(WrcTaskStatus.Success, summary["status"].ToObject<WrcTaskStatus>());
            Assert.Equal(0, (int)summary["accessPoints"]["failed"]);
            Assert.Equal(2, (int)summary["accessPoints"]["total"]);
            Assert.All(devices, d => Assert.Equal(WrcDeviceState.FactoryPasscode, d.State.ControlPasscode));
        }

        [Fact]
        public async Task AccessPointsReset_OfADeviceWithAnotherPasscode_IsRefused()
        {
            await _page.App.ProcessAsync("hybrid:0");
            var device = PutInRange(1);
            device.State.TrySetPasscode(Passcode123456, false);
            device.Advertise();

            await _page.Send("WRC.AccessPoints", "Reset", new { ids = new[] { device.State.Id } });

            var summary = await WaitForResetSummary();
            Assert.Equal(1, (int)summary["accessPoints"]["failed"]);
            Assert.Equal(Passcode123456, device.State.ConfigurationPasscode);
        }

        private async Task<Newtonsoft.Json.Linq.JToken> WaitForResetSummary()
        {
            await WaitUntil(() => _page.ValuesOf("wrc.accessPointsReset:progress").Any(p => p.Single()["accessPoints"] != null), 60);
            return _page.ValuesOf("wrc.accessPointsReset:progress").Select(p => p.Single()).Single(p => p["accessPoints"] != null);
        }

        [Fact]
        public async Task GroupsVerifyConfigurationPasscode_RefusesAnotherPasscode_AndLetsTheDevicesPasscodeJoin()
        {
            await _page.App.ProcessAsync("hybrid:0");
            var device = PutInRange(1);
            device.State.StartNewNetwork();
            device.State.TrySetPasscode(Passcode123456, false);
            device.Advertise();
            var siteId = device.State.SiteId.ToString("x4");

            await _page.Send("WRC.Groups", "VerifyConfigurationPasscode", new { accessPointId = device.State.Id, networkSiteId = siteId, passcode = "654321", groupLabel = "Lab" });

            var refused = await _page.WaitFor("wrc.group:passcodeVerification", 40);
            Assert.Equal(BaseController.PasscodeResult.FailedToConnect, refused["passcodeResult"].ToObject<BaseController.PasscodeResult>());
            Assert.DoesNotContain(device.State.Nodes, n => n.IsSmartphone);
            // The router drops the link a moment after a task ends; a request for the same device
            // before that goes over the same client, with the passcode it was made with.
            await Task.Delay(1000);

            var verifying = _page.Send("WRC.Groups", "VerifyConfigurationPasscode", new { accessPointId = device.State.Id, networkSiteId = siteId, passcode = "123456", groupLabel = "Lab" });

            await WaitUntil(() => device.State.Nodes.Any(n => n.IsSmartphone), 40);
            await verifying;
            var verified = _page.ValuesOf("wrc.group:passcodeVerification").Last();
            Assert.Equal(BaseController.PasscodeResult.Succeeded, verified["passcodeResult"].ToObject<BaseController.PasscodeResult>());
            Assert.Equal(WrcTaskStatus.Succeeded, _page.ValuesOf("wrc.groupDownload:progress").Last().Single()["status"].ToObject<WrcTaskStatus>());
        }

        [Fact]
        public async Task FirmwareUpdateSingleDevice_BringsTheDeviceToTheServedApplicationAndStack()
        {
            await _page.App.ProcessAsync("hybrid:0");
            await WaitUntil(() => _page.App.CloudHealthMonitor.CurrentHealth != ConnectivityHealth.Unknown);
            await _page.Send("WRC.Firmware", "Download", new { });
            await _page.WaitFor("wrc.firmware:downloaded");
            var device = PutInRange(1);

            await _page.Send("WRC.Firmware", "UpdateSingleDevice", new { accessPointId = device.State.Id });

            var progress = _page.ValuesOf("wrc.firmwareDeviceUpdate:progress").Last();
            Assert.Equal(new[] { WrcFirmwareStatus.Succeeded, WrcFirmwareStatus.Succeeded }, progress.Select(p => p["status"].ToObject<WrcFirmwareStatus>()));
            Assert.Equal(new byte[] { 2, 0, 0 }, device.State.AppVersion);
            Assert.Equal(new byte[] { 1, 1, 0 }, device.State.StackVersion);
        }

        [Fact]
        public async Task GroupsUpdatePasscode_IsReadBackByLoadPasscodes()
        {
            await _page.App.ProcessAsync("hybrid:0");
            var groupId = await _page.CreateWrcGroup(PutInRange(1));

            await _page.Send("WRC.Groups", "UpdatePasscode", new { groupId, type = "Configuration", passcode = "654321" });
            _page.App.Models.WrcGroupPasscodes.Clear();
            var answers = _page.ValuesOf("wrc.passcodes").Length;
            await _page.Send("WRC.Groups", "LoadPasscodes", new { });

            await WaitUntil(() => _page.ValuesOf("wrc.passcodes").Length > answers);
            Assert.Equal("654321", (string)_page.ValuesOf("wrc.passcodes").Last()[groupId]);
        }
    }
}
