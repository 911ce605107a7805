using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalviRen.Redbox.Application;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// The Groups and Devices controllers, driven as the page drives them through App.ProcessAsync
    /// on the first simulated site, in simulator mode; each asserts on what comes back through
    /// comm.receive.
    /// </summary>
    [Collection("Redbox App")]
    public class GroupsDevicesControllerTests : IDisposable
    {
        private readonly RedboxPage _page = new RedboxPage();
        private App App => _page.App;

        public void Dispose()
        {
            _page.Dispose();
        }

        [Fact]
        public async Task GroupsCreate_ReservesADifferentGroupIdForEachGroup_AndGetListsThem()
        {
            var siteId = await _page.SignInAndStartCommissioning();

            await _page.Send("Groups", "Create", new { siteKey = siteId, name = "Hall", edgeDeviceId = (string)null });
            await _page.Send("Groups", "Create", new { siteKey = siteId, name = "Lobby", edgeDeviceId = (string)null });

            var added = _page.ValuesOf("group:added");
            Assert.Equal(new[] { "Hall", "Lobby" }, added.Select(g => (string)g["name"]).ToArray());
            Assert.All(added, g => Assert.Equal(siteId, (string)g["siteId"]));
            Assert.NotEqual((string)added[0]["address"], (string)added[1]["address"]);

            var earlierLists = _page.ValuesOf("groups:updated").Length;
            await _page.Send("Groups", "Get", new { siteKey = siteId });
            var lists = _page.ValuesOf("groups:updated");
            Assert.Equal(earlierLists + 1, lists.Length);
            var listed = lists.Last().Select(g => (string)g["id"]).ToArray();
            Assert.Subset(listed.ToHashSet(), added.Select(g => (string)g["id"]).ToHashSet());
        }

        [Fact]
        public async Task GroupsCacheAndDiscover_ReachesTheSimulatedGroupMaster_ThenSelectSendsTheGroupsDevices()
        {
            var siteId = await _page.SignInAndStartCommissioning();
            var groupKey = App.Models.Groups.First(g => g.SiteCloudId == siteId).CloudId;

            // Discovery waits, without a time limit, until the group's master answers a scan;
            // the simulated master is found and connected to.
            await _page.Send("Groups", "CacheAndDiscover", new { groupKey });
            Assert.Equal(groupKey, (string)await _page.WaitFor("groups:discoverCompleted", 30));
            Assert.NotEmpty(_page.ValuesOf("connection:connecting"));
            Assert.Empty(_page.ValuesOf("alert"));
            Assert.Empty(_page.ValuesOf("accessPoints:search"));

            // Site selection sent the devices already; Select sends them once more.
            var earlierLists = _page.ValuesOf("devices:updated").Length;
            await _page.Send("Groups", "Select", new { groupKey });
            Assert.Equal(groupKey, (string)await _page.WaitFor("group:commissioningStarted"));
            var lists = _page.ValuesOf("devices:updated");
            Assert.Equal(earlierLists + 1, lists.Length);
            var sent = lists.Last().Select(d => (string)d["id"]).ToArray();
            var simulated = Configuration.Mocks.FakeDevices.Where(d => d.GroupCloudId == groupKey).Select(d => d.CloudId).ToArray();
            Assert.NotEmpty(simulated);
            Assert.Equal(simulated.OrderBy(i => i), sent.OrderBy(i => i));
        }

        [Fact]
        public async Task DevicesUpdateLabel_WritesTheLabelThroughTheGroupMaster_ThenSendsTheRenamedDevice()
        {
            await _page.SignInAndStartCommissioning();
            var deviceKey = Configuration.Mocks.FakeDevices.First(d => d.Label == "Sensor 1").CloudId;

            var earlierLists = _page.ValuesOf("devices:updated").Length;
            await _page.Send("Devices", "UpdateLabel", new { deviceKey, label = "Reception" });

            // The label is stored, and the device sent, only after the simulated device
            // acknowledged the write.
            var lists = _page.ValuesOf("devices:updated");
            Assert.Equal(earlierLists + 1, lists.Length);
            var renamed = lists.Last().Single();
            Assert.Equal(deviceKey, (string)renamed["id"]);
            Assert.Equal("Reception", (string)renamed["label"]);
        }
    }
}
