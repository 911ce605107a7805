using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// The nLight AIR controllers, driven as the page drives them through App.ProcessAsync, in
    /// simulator mode; each asserts on what comes back through comm.receive.
    /// </summary>
    [Collection("Redbox App")]
    public class AirControllerTests : IDisposable
    {
        private readonly RedboxPage _page = new RedboxPage();

        public void Dispose()
        {
            _page.Dispose();
        }

        [Fact]
        public async Task ConstantsGet_SendsEveryNameOfAnEnum_AliasesWithTheirOwnValue()
        {
            await _page.Send("Constants", "Get", new { });

            var constants = await _page.WaitFor("constants");
            var airApiVersion = (JObject)constants["airApiVersion"];
            Assert.Equal(7, (int)airApiVersion["supportsIntragroupRepeating"]);
            Assert.Equal(7, (int)airApiVersion["v7"]);
            Assert.Equal(0, (int)constants["networkAddState"]["valid"]);
            Assert.Equal(1, (int)constants["redTestType"]["duration"]);
            Assert.Equal(0x20, (int)constants["redTestResult"]["lampFailure"]);
        }

        [Fact]
        public async Task SitesCreate_ThenGet_ListsTheNewSite()
        {
            await _page.Send("Sites", "Create", new { site = new { name = "Created Site", company = "Co", address = "1 Main St", city = "Town", state = "GA", country = "US", zipCode = "30000" } });
            await _page.Send("Sites", "Get", new { });

            var listed = _page.ValuesOf("sites:updated").SelectMany(v => v).ToArray();
            var created = listed.FirstOrDefault(s => (string)s["name"] == "Created Site");
            Assert.NotNull(created);
            Assert.Equal("Town", (string)created["city"]);
        }

        [Fact]
        public async Task AccessPointsCancelSearch_OfASearchThatEndedBeforeAnotherWasCancelled_IsReported()
        {
            var ended = _page.App.RegisterCancellableTask(Task.CompletedTask, new CancellationTokenSource());
            var waitingSource = new CancellationTokenSource();
            var waiting = _page.App.RegisterCancellableTask(Task.Delay(-1, waitingSource.Token), waitingSource);

            await _page.Send("AccessPoints", "CancelSearch", new { cancellationId = waiting.ToString() });
            await _page.Send("AccessPoints", "CancelSearch", new { cancellationId = ended.ToString() });

            Assert.Equal(new[] { waiting.ToString(), ended.ToString() },
                _page.ValuesOf("accessPoints:searchCanceledByUser").Select(v => (string)v["cancellationId"]));
        }
    }
}
