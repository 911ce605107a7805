using System;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// Requests go in as the page sends them, through App.ProcessAsync, and are read by the
    /// request parsing: the controller is found by name and the action gets its named arguments.
    /// </summary>
    [Collection("Redbox App")]
    public class ControllerRequestTests : IDisposable
    {
        private readonly RedboxPage _page = new RedboxPage();

        public void Dispose()
        {
            _page.Dispose();
        }

        [Fact]
        public async Task AnUnknownControllerNameIsRefused()
        {
            await Assert.ThrowsAsync<TypeLoadException>(() => _page.Send("NoSuch", "Get", new { }));
        }

        [Fact]
        public async Task AnActionGivenTooFewArgumentsIsRefused()
        {
            await Assert.ThrowsAsync<TargetParameterCountException>(() => _page.Send("Common.Products", "SelectApplicationAspect", new { }));
        }
    }
}
