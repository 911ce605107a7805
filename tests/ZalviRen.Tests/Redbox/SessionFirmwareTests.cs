using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalviRen.Redbox.Application;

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
    }
}
