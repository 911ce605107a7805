using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalviRen.Foundation;
using ZalviRen.Foundation.Application;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Foundation.WebView;
using ZalviRen.OnRamp.Application;
using ZalviRen.OnRamp.Application.BehaviorProgramming;

namespace ZalviRen.Tests.OnRamp
{
    /// <summary>
    /// Requests that need no device, sent to App as the page sends them: a "hybrid:" navigation
    /// makes App flush the page's queue and answer through comm.receive.
    /// </summary>
    [Collection("OnRamp App")]
    public class OnRampAppRequestTests
    {
        private class RecordingWebView : IWebView
        {
            public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
            public readonly ConcurrentQueue<string[]> Received = new ConcurrentQueue<string[]>();

            public bool EncodesResponsesAsJson => true;

            public Task<string> EvaluateJavascriptFunctionAsync(string function, params string[] args)
            {
                if (function == "comm.flush")
                {
                    return Task.FromResult(Requests.TryDequeue(out var requests) ? requests : "[]");
                }
                Received.Enqueue(new[] { function }.Concat(args).ToArray());
                return Task.FromResult<string>(null);
            }
        }

        private class TestApplicationInfo : IApplicationInfo
        {
            public string ApplicationVersion => "2.4.1";
            public string ApplicationBuildNumber => "241";
            public IApplicationInfoEnum.OsType OsType => IApplicationInfoEnum.OsType.Android;
        }

        private readonly RecordingWebView _webView = new RecordingWebView();
        private readonly App _app;

        public OnRampAppRequestTests()
        {
            _app = new App
            {
                WebView = _webView,
                BleAdapter = new MockBleAdapter(),
                ApplicationInfo = new TestApplicationInfo()
            };
        }

        private async Task PageSends(string requests)
        {
            _webView.Requests.Enqueue(requests);
            await _app.ProcessAsync("hybrid:1");
        }

        private JToken Received(string route)
        {
            var reply = _webView.Received.Single(r => r[0] == "comm.receive" && r[1] == JsonConvert.SerializeObject(route));
            return JToken.Parse(reply[2]);
        }

        [Fact]
        public async Task ConstantsGet_SendsTheVersionAndTheBehaviorTemplates_WhoseKeysReadBackAsTheSavedBehaviors()
        {
            await PageSends("[[\"Constants\",\"Get\",{}]]");

            var constants = Received("constants");
            Assert.Equal("2.4.1", (string)constants["version"]);
            var templates = (JObject)constants["behaviors"];
            Assert.Equal(5, templates.Count);

            // The page saves a group under the keys of the templates it was sent.
            var occupancyKey = templates.Properties().Single(p => (string)p.Value["name"] == "Occupancy").Name;
            var dimmingKey = templates.Properties().Single(p => (string)p.Value["name"] == "Dimming").Name;
            var dimming = templates[dimmingKey]["controls"];
            Assert.Equal("Turn on to", (string)dimming[0][0]);
            Assert.Equal(101, dimming[0][1]["options"].Count());
            Assert.Equal("Previous Dim Level", (string)dimming[0][1]["options"][0]["text"]);

            var group = JsonConvert.DeserializeObject<BehaviorGroup>(
                "{\"poles\":{},\"deletedDevices\":{},\"wallPodButtonModes\":[],\"behaviors\":{\"" + occupancyKey + "\":{\"values\":[6]},\"" + dimmingKey + "\":{\"values\":[50,100]}}}");
            Assert.Equal(new List<int> { 6 }, group.Behaviors[BehaviorType.OccupancyVacancy].Values);
            Assert.Equal(new List<int> { 50, 100 }, group.Behaviors[BehaviorType.DimmingAdjustments].Values);
        }

        [Fact]
        public async Task ApplicationReportError_AndDevicesSendLog_ReachTheHostThroughAppEvents()
        {
            var errors = new List<string>();
            var mails = 0;
            _app.WebViewError += (message, stack) => errors.Add(message + "|" + stack);
            _app.SendMail += () => mails++;

            await PageSends("[[\"Application\",\"ReportError\",{\"errorMessage\":\"x is undefined\",\"stackTrace\":\"at page.js:3\"}],[\"Devices\",\"SendLog\",{}]]");

            Assert.Equal(new[] { "x is undefined|at page.js:3" }, errors);
            Assert.Equal(1, mails);
        }

        [Fact]
        public async Task AnActionThatThrows_IsAnsweredWithAnErrorAlert()
        {
            await PageSends("[[\"Devices\",\"GetLabels\",{\"accessPointId\":\"" + Guid.NewGuid() + "\"}]]");

            Assert.Equal("error", (string)Received("alert")["type"]);
        }
    }
}
