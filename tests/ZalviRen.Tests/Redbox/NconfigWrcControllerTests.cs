using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZalviRen.Redbox.Application.Controllers.WRC;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// The nConfig and WRC controllers as the page calls them, in simulator mode: the simulator
    /// has no nConfig or WRC devices, so requests to an access point end on their failure paths.
    /// </summary>
    [Collection("Redbox App")]
    public class NconfigWrcControllerTests : IDisposable
    {
        private readonly RedboxPage _page = new RedboxPage();

        public void Dispose()
        {
            _page.Dispose();
        }

        [Fact]
        public async Task NconfigPinsValidate_WithAnAccessPointNobodyAdvertises_AnswersNotValid()
        {
            await _page.App.ProcessAsync("hybrid:0");

            await _page.Send("NCONFIG.Pins", "Validate", new { accessPointId = Guid.NewGuid(), pins = new[] { "1234" } });

            var validated = await _page.WaitFor("nconfig.pin:validated", 40);
            Assert.False((bool)validated["valid"]);
        }

        [Fact]
        public async Task WrcAccessPointsReset_OfAnAccessPointNobodyAdvertises_EndsWithOneFailed()
        {
            await _page.App.ProcessAsync("hybrid:0");

            await _page.Send("WRC.AccessPoints", "Reset", new { ids = new[] { Guid.NewGuid() } });

            var summary = (await _page.WaitFor("wrc.accessPointsReset:progress", 40)).Single();
            Assert.Equal(WrcTaskStatus.Error, summary["status"].ToObject<WrcTaskStatus>());
            Assert.Equal(1, (int)summary["accessPoints"]["failed"]);
        }
    }
}
