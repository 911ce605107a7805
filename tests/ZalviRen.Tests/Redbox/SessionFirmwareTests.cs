using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalviRen.nLight.SensorNet;
using ZalviRen.Redbox.Application;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// Sign-in and the nLight AIR firmware jobs, driven as the page drives them, in simulator mode
    /// against the stand-in server (stubs/CloudServer), which serves a0014001's application 3.3.0
    /// and BLE 2.2.0 images; the simulated devices run 3.2.1 and 2.1.0.
    /// </summary>
    [Collection("Redbox App")]
    public class SessionFirmwareTests : IDisposable
    {
        private readonly RedboxPage _page = new RedboxPage();
        private App App => _page.App;

        public void Dispose()
        {
            _page.Dispose();
        }

        [Fact]
        public async Task SessionLogIn_SignsIn_StoresTheServedFirmware_AndSendsTheSites()
        {
            await _page.SignInAndStartCommissioning();

            Assert.Single(_page.ValuesOf("session:loggedIn"));
            Assert.Empty(_page.ValuesOf("session:loginCancel"));
            Assert.Empty(_page.ValuesOf("alert"));
            Assert.Equal(2, (int)_page.ValuesOf("firmware:stored").Last()["totalCount"]);
            var sites = _page.ValuesOf("sites:updated")[0].Select(s => (string)s["id"]);
            Assert.Subset(sites.ToHashSet(), Configuration.Mocks.FakeSites.Select(s => s.CloudId).ToHashSet());
        }

        [Fact]
        public async Task FirmwareGet_SendsTheServedVersions()
        {
            await _page.SignInAndStartCommissioning();
            var groupKey = App.Models.Groups.First().CloudId;

            await _page.Send("Firmware", "Get", new { groupKey });

            var status = _page.ValuesOf("firmware:updateStatus").Last();
            Assert.Equal(groupKey, (string)status["groupId"]);
            Assert.Equal("", (string)status["error"]);
            Assert.Equal("3.3.0", (string)status["newFgVersion"]);
            Assert.Equal("2.2.0", (string)status["newBg21Version"]);
        }

        [Fact]
        public async Task FirmwareCheckVersions_OfAnAccessPointNotScanned_ReportsTheFailure_AndFreesTheAccessPoints()
        {
            await _page.SignInAndStartCommissioning();

            await _page.Send("Firmware", "CheckVersions", new { accessPointId = Guid.NewGuid() });

            Assert.Equal(AppResources.FailedToReadDevice, (string)(await _page.WaitFor("alert", 10))["message"]);
            await _page.WaitFor("accessPoints:free", 10);
        }

        [Fact]
        public async Task FirmwareRunSingleUpdate_TransfersBothImages_AndTheDeviceThenRunsTheServedVersions()
        {
            await _page.SignInAndStartCommissioning();
            // The ungrouped fixture, which is updated over a connection of its own.
            var device = Configuration.Mocks.FakeDevices.First(d => d.Label == "Fixture 3");
            await _page.Send("AccessPoints", "Refresh", new { });
            await RedboxPage.WaitUntil(() => _page.ValuesOf("accessPoints").Any(list => list.Any(a => (string)a["id"] == device.CloudId)), 20);

            await _page.Send("Firmware", "RunSingleUpdate", new { accessPointId = device.CloudId });

            await RedboxPage.WaitUntil(() => _page.ValuesOf("firmware:updateStatus").Any(s => (int)s["state"] >= (int)FirmwareUploadState.Completed), 120);
            var states = _page.ValuesOf("firmware:updateStatus").Select(s => (FirmwareUploadState)(int)s["state"]).ToArray();
            Assert.Contains(FirmwareUploadState.Uploading, states);
            Assert.Equal(FirmwareUploadState.Completed, states.Last());
            var versions = device.FirmwareVersionPayload.GetValues();
            Assert.Equal("3.3.0", versions[VersionType.Res7Rev3App].ToString());
            Assert.Equal("2.2.0", versions[VersionType.Res7Rev3Ble].ToString());

            // A second run finds the device up to date and names the version it runs.
            await _page.Send("Firmware", "RunSingleUpdate", new { accessPointId = device.CloudId });
            var alert = await _page.WaitFor("alert", 30);
            Assert.Equal(string.Format(AppResources.FirmwareAlreadyUpToDate, "3.3.0"), (string)alert["message"]);
        }
    }
}
