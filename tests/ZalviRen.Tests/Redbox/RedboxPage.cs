using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WrcStandIn;
using Xunit;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Foundation.WebView;
using ZalviRen.Redbox.Application;
using ZalviRen.Utils.Network;
using ApplicationInfo = ZalviRen.Foundation.Android.ApplicationInfo;

namespace ZalviRen.Tests.Redbox
{
    /// <summary>
    /// The program's web page: comm.flush hands out the queued request batches, comm.receive is
    /// recorded by route. It owns an App built as MainActivity builds it in simulator mode
    /// (ApplicationInfo, Configuration, this page as the web view, MockBleAdapter) with the
    /// firmware cache's file callbacks rooted at a folder of its own. App replaces process-wide
    /// state (App.GetInstance, JsonConvert.DefaultSettings, the simulated sites in
    /// Configuration.Mocks), so test classes that use a page belong to [Collection("Redbox App")].
    /// </summary>
    internal sealed class RedboxPage : IWebView, IDisposable
    {
        private static readonly string[] FirmwareFileFormats = { "bl.encrypted", ".bin", "wrcFirmwareData.json", ".gbl", ".md" };

        public readonly ConcurrentQueue<string> Batches = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<Tuple<string, JToken>> Received = new ConcurrentQueue<Tuple<string, JToken>>();

        public RedboxPage()
        {
            CloudServerStarter.EnsureStarted();
            FirmwareDirectoryPath = Path.Combine(Path.GetTempPath(), "redbox-tests", Guid.NewGuid().ToString("N"), "ClairityFirmwareFiles");
            Directory.CreateDirectory(FirmwareDirectoryPath);

            App = new App(new ApplicationInfo(), new Configuration(), this, new MockBleAdapter());
            App.Models.FirmwareCache.SetupCache(WriteText, ReadText, SaveFile, ReadFile, DeleteFiles, SavedFileNames);
        }

        public App App { get; }

        public string FirmwareDirectoryPath { get; }

        public bool EncodesResponsesAsJson => true;

        public Task<string> EvaluateJavascriptFunctionAsync(string function, params string[] args)
        {
            if (function == "comm.flush")
            {
                return Task.FromResult(Batches.TryDequeue(out var batch) ? batch : "[]");
            }

            if (function == "comm.receive")
            {
                Received.Enqueue(Tuple.Create(JsonConvert.DeserializeObject<string>(args[0]), JToken.Parse(args[1])));
            }

            return Task.FromResult("");
        }

        public JToken[] ValuesOf(string route)
        {
            return Received.Where(r => r.Item1 == route).Select(r => r.Item2).ToArray();
        }

        /// <summary>
        /// Sends a batch of one request [controller, action, {named arguments}] the way the page
        /// does: it queues the batch and navigates to hybrid:1, and App flushes the queue.
        /// </summary>
        public Task Send(string controller, string action, object arguments)
        {
            Batches.Enqueue(new JArray { new JArray(controller, action, JObject.FromObject(arguments)) }.ToString());
            return App.ProcessAsync("hybrid:1");
        }

        /// <summary>
        /// Waits, polling, until the route has been received, and returns its first value; fails the
        /// test when it has not come within the time.
        /// </summary>
        public async Task<JToken> WaitFor(string route, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (ValuesOf(route).Length == 0)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(seconds), $"\"{route}\" did not reach the page within {seconds} s");
                await Task.Delay(100);
            }
            return ValuesOf(route)[0];
        }

        /// <summary>
        /// Puts a factory-fresh stand-in WRC device of type 0001 (the type the stand-in server has
        /// WRC firmware for), running application and stack 1.0.0, in range of the simulated
        /// adapter.
        /// </summary>
        public WrcStandInDevice PutWrcDeviceInRange(int number)
        {
            return WrcStandInDevice.PutInRange((MockBleAdapter)App.Ble.Adapter, Guid.NewGuid(), "WRC " + number, 0x0001);
        }

        /// <summary>
        /// Creates a WRC group of the devices as the page does (WRC.Groups.Create, configuration
        /// passcode 123456) and returns its cloud id once the page has it and the link is closed.
        /// </summary>
        public async Task<string> CreateWrcGroup(params WrcStandInDevice[] devices)
        {
            await Send("WRC.Groups", "Create", new
            {
                configurationPasscode = "123456",
                controlPasscode = "654321",
                name = "Lab",
                allowControlAccess = true,
                accessPointIds = devices.Select(d => d.State.Id)
            });
            var groupId = (string)(await WaitFor("wrc.group:added", 60))["cloudId"];
            // As a user would, the next job waits until the router has let the device go.
            await WaitUntil(() => App.Ble.ConnectedAccessPointId == Guid.Empty);
            return groupId;
        }

        /// <summary>
        /// Polls the condition; fails the test when it does not hold within the time.
        /// </summary>
        public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(seconds), "the device did not get there in time");
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Signs in as the page does (Session.LogIn, against the stand-in server once the first
        /// request has started the connectivity check), then chooses the first simulated site
        /// (Sites.StartCommissioning), which builds its simulated access points and devices.
        /// Returns the site id.
        /// </summary>
        public async Task<string> SignInAndStartCommissioning()
        {
            await App.ProcessAsync("hybrid:0");
            var clock = Stopwatch.StartNew();
            while (App.CloudHealthMonitor.CurrentHealth == ConnectivityHealth.Unknown && clock.Elapsed < TimeSpan.FromSeconds(20))
            {
                await Task.Delay(100);
            }

            await Send("Session", "LogIn", new { });
            await WaitFor("session:started", 60);
            var siteId = (string)(await WaitFor("sites:updated"))[0]["id"];
            await Send("Sites", "StartCommissioning", new { siteKey = siteId });
            await WaitFor("site:commissioningStarted");
            return siteId;
        }

        /// <summary>
        /// Stops the simulated adapter's scans and drops the page's folder.
        /// </summary>
        public void Dispose()
        {
            App.Ble.DeactivateScans();
            try
            {
                Directory.Delete(Path.GetDirectoryName(FirmwareDirectoryPath), true);
            }
            catch (IOException)
            {
            }
        }

        // The firmware cache's callbacks, as MainActivity sets them: each file lies in
        // FirmwareDirectoryPath/<subdirectory>/<name>.
        private bool WriteText((string Type, string Filename, string Contents) file)
        {
            Directory.CreateDirectory(Path.Combine(FirmwareDirectoryPath, file.Type));
            File.WriteAllText(Path.Combine(FirmwareDirectoryPath, file.Type, file.Filename), file.Contents);
            return true;
        }

        private string ReadText((string Type, string Filename) file)
        {
            var path = Path.Combine(FirmwareDirectoryPath, file.Type, file.Filename);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private bool SaveFile((string Type, string Filename, byte[] Data) file)
        {
            Directory.CreateDirectory(Path.Combine(FirmwareDirectoryPath, file.Type));
            File.WriteAllBytes(Path.Combine(FirmwareDirectoryPath, file.Type, file.Filename), file.Data);
            return true;
        }

        private byte[] ReadFile((string Type, string Filename) file)
        {
            var path = Path.Combine(FirmwareDirectoryPath, file.Type, file.Filename);
            return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
        }

        private List<string> DeleteFiles((string Type, List<string> Filenames) files)
        {
            foreach (var name in files.Filenames)
            {
                File.Delete(Path.Combine(FirmwareDirectoryPath, files.Type, name));
            }
            return files.Filenames.ToList();
        }

        /// <summary>
        /// Only names with a firmware ending are listed, so the cache's own index is not.
        /// </summary>
        private List<string> SavedFileNames(string subdirectory)
        {
            var folder = Path.Combine(FirmwareDirectoryPath, subdirectory);
            Directory.CreateDirectory(folder);
            return Directory.GetFiles(folder)
                .Where(f => FirmwareFileFormats.Any(format => f.EndsWith(format, StringComparison.OrdinalIgnoreCase)))
                .Select(Path.GetFileName)
                .ToList();
        }
    }
}
