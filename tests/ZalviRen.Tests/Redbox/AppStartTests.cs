using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Redbox.Application;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// App as MainActivity builds it, in simulator mode (the tests run with -p:Simulator=true):
    /// the mock adapter, the simulated sites and access points, the mock tables and the firmware
    /// cache.
    /// </summary>
    [Collection("Redbox App")]
    public class AppStartTests : IDisposable
    {
        private readonly RedboxPage _page = new RedboxPage();
        private App App => _page.App;

        public void Dispose()
        {
            _page.Dispose();
        }

        private static string[] SimulatedDeviceIds(string siteId)
        {
            return Configuration.Mocks.FakeDevices.Where(d => d.SiteCloudId == siteId).Select(d => d.CloudId).ToArray();
        }

        [Fact]
        public async Task TheFirstHybridRequestRunsInit_SoTheRouterConnectsToASimulatedAccessPoint()
        {
            var siteId = await _page.SignInAndStartCommissioning();

            // Routed work runs only once Init has started the BLE router. The site's first device
            // advertises as its group's access point.
            var communicating = false;
            var routed = App.Ble.WithConnectionTo(new Guid(SimulatedDeviceIds(siteId)[0]),
                client =>
                {
                    communicating = client.BtLink.IsCommunicating;
                    return Task.CompletedTask;
                },
                _ => Task.CompletedTask);

            Assert.Same(routed, await Task.WhenAny(routed, Task.Delay(TimeSpan.FromSeconds(20))));
            Assert.True(communicating);
            await _page.WaitFor("connection:connecting");
        }

        [Fact]
        public async Task AfterASimulatedSiteIsSelected_ItsAccessPointsReachThePageWhenScanning()
        {
            var siteId = await _page.SignInAndStartCommissioning();

            // As the page's AccessPoints.Refresh starts scans.
            App.Ble.ActivateScans(new CancellationTokenSource(20000).Token);

            await _page.WaitFor("connection:scan");
            var shown = (await _page.WaitFor("accessPoints")).Select(a => (string)a["id"]).ToArray();
            Assert.NotEmpty(shown);
            Assert.Subset(SimulatedDeviceIds(siteId).ToHashSet(), shown.ToHashSet());
        }

        [Fact]
        public async Task TheMockGroupsTableKeepsAnAddedGroup_AndTellsThePage()
        {
            var added = await App.Models.Groups.AddAsync(new Group
            {
                Name = "Test Group",
                SiteCloudId = Guid.NewGuid().ToString(),
                GroupId = new GroupId("0005"),
                LastTableWrite = new GroupTableTimestamp(0),
                GroupTableCrc = string.Empty,
                IsStable = true
            });

            var kept = App.Models.Groups.ById(added.CloudId);
            Assert.Equal("Test Group", kept.Name);
            Assert.Equal("0005", kept.GroupId.ToString());
            Assert.Equal(added.CloudId, (string)(await _page.WaitFor("groups:updated"))[0]["id"]);
        }

        [Fact]
        public void TheFirmwareCacheStoresAFile_AndListsIt_AlsoAfterReloading()
        {
            var cache = App.Models.FirmwareCache;
            cache.LoadCache(FirmwareCache.NLAirSubdirectory);

            Assert.True(cache.SaveFile(FirmwareCache.NLAirSubdirectory, "image.bin", new byte[] { 1, 2, 3 }));
            Assert.Equal(new[] { "image.bin" }, cache.GetFileNames());

            cache.LoadCache(FirmwareCache.NLAirSubdirectory);
            Assert.Equal(new[] { "image.bin" }, cache.GetFileNames());
            Assert.Equal(new byte[] { 1, 2, 3 }, cache.LoadFileData(FirmwareCache.NLAirSubdirectory, "image.bin"));
        }

        [Fact]
        public void TheFirmwareCacheDeletesFilesOfAnotherAppVersionOnLoading()
        {
            var cache = App.Models.FirmwareCache;
            cache.LoadCache(FirmwareCache.NLAirSubdirectory);
            cache.SaveFile(FirmwareCache.NLAirSubdirectory, "image.bin", new byte[] { 1, 2, 3 });

            cache.ResetCache(FirmwareCache.NLAirSubdirectory);
            cache.LoadCache(FirmwareCache.NLAirSubdirectory);

            Assert.Empty(cache.GetFileNames());
            Assert.False(File.Exists(Path.Combine(_page.FirmwareDirectoryPath, FirmwareCache.NLAirSubdirectory, "image.bin")));
        }
    }
}
