/*
 * Connects a hosted web view to the Bluetooth LE layer in both directions. Devices added to the
 * adapter, and later RSSI changes on them, are parsed as access-point advertisements, recorded by
 * id and queued; a repeating worker drains the queue, refreshes per-access-point device counts and
 * pushes each batch to the page through comm.receive. In the other direction, a "hybrid:" URL
 * makes ProcessAsync pull pending requests from the page with comm.flush and invoke each in turn.
 * AccessPointClient instances are cached per access-point id and can be created only for ids
 * already seen in an advertisement.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using ZalviRen.OnRamp.Application.Controllers;

using ZalviRen.OnRamp.Application.Models;
using ZalviRen.OnRamp.Application.Interfaces;
using ZalviRen.OnRamp.Application.Converters;

using ZalviRen.Foundation.Application;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Foundation.WebView;

using ZalviRen.BluetoothLE.Zone.Comm;

using ZalviRen.Utils.Collections.Async;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

using Xamarin;


namespace ZalviRen.OnRamp.Application
{
    public class App
    {
        public delegate void WebViewErrorEventHandler(string message, string stackTrace);

        /// <summary>
        /// Starts as a no-op lambda so it can be raised without a null check even when nothing
        /// subscribed; LogData and SendMail follow the same pattern.
        /// </summary>
        public event WebViewErrorEventHandler WebViewError = (d, e) => { };

        public delegate void LogDataEventHandler(string id, string values);

        public event LogDataEventHandler LogData = (d,e) => { };

        public delegate void SendMailEventHandler();

        public event SendMailEventHandler SendMail = () => { };

        #region Public Properties

        public string Version { get { return ApplicationInfo.ApplicationVersion; } }

        public IWebView WebView { get; set; }

        public AppSettings Settings { get; set; }

        private static App _appInstance;

        /// <summary>
        /// Returns the most recently constructed App, since each constructor overwrites the static
        /// field; it is null before any App exists.
        /// </summary>
        public static App GetInstance
        {
            get { return _appInstance; }
        }

        private IBleAdapter _bleAdapter;

        public int dimmingadjustmentVal;

        public IBleAdapter BleAdapter
        {
            get
            {
                return _bleAdapter;
            }
            set
            {
                _bleAdapter = value;
                // Each device added to the adapter's collection is routed to the handler below, so
                // assigning the adapter is what starts the advertisement flow; assigning null
                // throws here.
                _bleAdapter.Devices.CollectionChanged += BleDeviceCollectionChangedHandler;
            }
        }

        public IApplicationInfo ApplicationInfo { get; set; }

        #endregion Public Properties

        #region Private Properties

        private Dictionary<Guid, AccessPointClient> Clients { get; set; } = new Dictionary<Guid, AccessPointClient>();

        /// <summary>
        /// Maps access-point id to serial id from the latest advertisement; it is written before
        /// queuing, so clients can be created even before the worker flushes.
        /// </summary>
        private Dictionary<Guid, string> AccessPointNlightIds { get; set; } = new Dictionary<Guid, string>();

        /// <summary>
        /// Last advertised device count per access point, copied into each newly created client.
        /// </summary>
        private Dictionary<Guid, int> LatestDeviceCount { get; set; } = new Dictionary<Guid, int>();

        /// <summary>
        /// Filled from the BLE event handlers and drained in batches by ConsumeAdvertisements.
        /// </summary>
        private AsyncFlushingQueue<AccessPointDevice> _advertisementCollection = new AsyncFlushingQueue<AccessPointDevice>();

        private Utils.Threading.RepeatingTask AdvertisementWorker;

        // constructor
        public App()
        {
            // Sets the defaults that every JsonConvert call without explicit settings uses:
            // camel-case property names plus the app's converters. The lambda builds a new
            // settings object on each call, and RequestContextConverter receives this App.
            JsonConvert.DefaultSettings = () =>
            {
                var settings = new JsonSerializerSettings()
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    Converters = new List<JsonConverter>
                    {
                        new AccessPointDeviceConverter(),
                        new BehaviorGroupConverter(), new Converters.EnumConverter(),
                        new RequestContextConverter(this), new ZoneDeviceConverter(),
                        new PresetsConverter(),
                        new ControlsConverter()
                    }
                };
                return settings;
            };

            _appInstance = this;
            // The worker wraps ConsumeAdvertisements with an interval argument of 500;
            // ScanForDevicesAsync starts it if it is not already running.
            AdvertisementWorker = new Utils.Threading.RepeatingTask(ConsumeAdvertisements, 500);
        }

        /// <summary>
        /// Lets other types raise LogData, because a C# event can only be invoked from inside its
        /// declaring class.
        /// </summary>
        internal void FireLogData(string id, string value)
        {
            LogData(id, value);
        }

        #endregion

        public void SendEMail()
        {
            SendMail();
        }

        /// <summary>
        /// Returns the keys Emailto, Subject and Body. The subject carries the local time of the
        /// call, and the body is a template with blank user fields followed by the device details
        /// passed in; a null argument leaves just its label.
        /// </summary>
        public Dictionary<string, string> GetMailContent(string Description, string Model, string Name, string SystemName, string SystemVersion, string IdentifierForVendor)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();
            results.Add("Emailto", "support@vendor.example");
            results.Add("Subject", ("Application Data : " + DateTime.Now));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("User Details(Please fill the details)");
            sb.AppendLine("---------------");
            sb.AppendLine("User Name : ");
            sb.AppendLine("Site Name : ");
            sb.AppendLine("Site Address : ");
            sb.AppendLine("Phone Number : ");
            sb.AppendLine("Reason for Submitting Log Mail : ");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendLine("Device Details");
            sb.AppendLine("----------------");
            sb.AppendLine("Device ID : " + IdentifierForVendor);
            sb.AppendLine("Device Name : " + Name);
            sb.AppendLine("Device System Name : " + SystemName);
            sb.AppendLine("Device OS Version : " + SystemVersion);
            sb.AppendLine("Device Model : " + Model);
            sb.AppendLine("Description : " + Description);
            sb.AppendLine();
            sb.AppendLine();
            results.Add("Body", sb.ToString());
            return results;
        }

        /// <summary>
        /// Disconnects the cached clients one after another using the forced path, then empties the
        /// cache. If one disconnect throws, the loop stops and the cache is not cleared;
        /// BleResetClientAsync does the same with DisconnectAsync.
        /// </summary>
        public async Task ForceBleResetClientAsync()
        {
            foreach (var client in Clients)
            {
                await client.Value.ForceBleDisconnectAsync().ConfigureAwait(false);
            }
            Clients.Clear();
        }

        public async Task BleResetClientAsync()
        {
            foreach (var client in Clients)
            {
                await client.Value.DisconnectAsync().ConfigureAwait(false);
            }
            Clients.Clear();
        }

        public async Task ScanForDevicesAsync()
        {
            // The worker is started before the scan so advertisements that arrive during the scan
            // are consumed.
            if (!AdvertisementWorker.IsRunning)
            {
                AdvertisementWorker.Run();
            }

            try
            {
                await BleAdapter.ScanForDevicesAsync(0).ConfigureAwait(false);
            }
			catch (TaskCanceledException)
            {
                // this happens when trying to stop the BleAdapter
            }
		}

        /// <summary>
        /// Asks the worker to stop first but awaits it last, so the adapter scan is halted while
        /// the worker winds down and the caller resumes only after both have finished.
        /// </summary>
        public async Task StopScanningForDevices()
        {
            Task workerTask = AdvertisementWorker.Stop();

            if (BleAdapter.IsScanning)
            {
                BleAdapter.StopScanningForDevices();
            }

            await workerTask.ConfigureAwait(false);
        }

        /// <summary>
        /// One worker tick. Device counts are refreshed before the page sees the batch, and the
        /// same batch goes out on the "accessPoints" route and to LogData as indented JSON.
        /// </summary>
        public async Task ConsumeAdvertisements(CancellationToken token)
        {
			// dequeue responses
			List<AccessPointDevice> responses = await _advertisementCollection.Flush(token).ConfigureAwait(false);

			// update latest device-counts for clients who go to talk-state
			UpdateDeviceCount(responses);

			// send off to web-view
            Respond("accessPoints", responses);

            LogData("accessPoints", JsonConvert.SerializeObject(responses, Formatting.Indented));
		}

        /// <summary>
        /// Adds or overwrites one entry per advertisement; when a batch holds several
        /// advertisements for the same id, the last one in the list wins.
        /// </summary>
        private void UpdateDeviceCount(List<AccessPointDevice> responses)
        {
            foreach (var data in responses)
            {
                if (LatestDeviceCount.ContainsKey(data.Id))
                {
                    LatestDeviceCount[data.Id] = data.DeviceCount;
                }
                else
                {
                    LatestDeviceCount.Add(data.Id, data.DeviceCount);
                }
            }
        }

        public void TrackEvent(string message, Dictionary<string,string> details = null)
        {
            if (!System.Diagnostics.Debugger.IsAttached)
            {
                Insights.Track(message, details);
            }
        }


        #region Event Handlers

        private void BleDeviceCollectionChangedHandler(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // NewItems is null for removal and reset notifications, which are ignored.
            if (e.NewItems != null)
            {
                foreach (BleDeviceBase device in e.NewItems)
                {
                    // Subscribing lets later RSSI updates re-parse the device, while the parse
                    // below handles the data it arrived with.
                    device.PropertyChanged += BleDevicePropertyChangedHandler;

                    // parse the device manufacturer data into zone format to see if it's an access-point
                    AccessPointZoneData zoneData;
                    if (AccessPointZoneData.TryParse(device, out zoneData))
                    {
                        ProcessAccessPointData(device, zoneData);
                    }
                }
            }
        }

        private void BleDevicePropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            // Only RSSI changes trigger a re-parse, so each new signal reading queues a fresh
            // snapshot; other property changes are ignored, and the cast assumes a BleDeviceBase
            // sender.
            if (e.PropertyName == nameof(BleDeviceBase.Rssi))
            {
                BleDeviceBase device = (BleDeviceBase)sender;

                // parse the device manufacturer data into zone format to see if it's an access-point
                AccessPointZoneData zoneData;
                if (AccessPointZoneData.TryParse(device, out zoneData))
                {
                    ProcessAccessPointData(device, zoneData);
                }
            }
        }

        private void ProcessAccessPointData(BleDeviceBase device, AccessPointZoneData zoneData)
        {
            AccessPointDevice response = new AccessPointDevice(device, zoneData);

            // Uses the indexer rather than Add, so repeated advertisements from the same id
            // overwrite the serial id instead of throwing.
            AccessPointNlightIds[response.Id] = response.SerialId;
            _advertisementCollection.Enqueue(response);
        }

        #endregion Event Handlers

        // resolves a controller type by name within the Controllers namespace
        public IController GetController(string name)
        {
            // The name is resolved relative to the Controllers namespace; for example,
            // "BehaviorsController" resolves to the type of that name there.
            var fullname = "ZalviRen.OnRamp.Application.Controllers." + name;
            // With throwOnError set to true, a missing type throws instead of returning null.
            // Because the name is not assembly-qualified, only the calling assembly and mscorlib
            // are searched.
            Type type = Type.GetType(fullname, true);
            // Creates a new controller on every call and needs a public constructor that takes an
            // App; this instance is passed to it.
            return (IController)Activator.CreateInstance(type, this);
        }

        public void LogJavascriptException(string message, string stackTrace)
        {
            WebViewError(message, stackTrace);
        }

        public async Task ProcessAsync(string url)
        {
            // Only "hybrid:" followed by an integer is acted on; "hybrid:17" is handled, while
            // "hybrid:x" or any other URL falls through without doing anything.
            if (url.StartsWith("hybrid:"))
            {
                int serial;
                if (int.TryParse(url.Substring("hybrid:".Length), out serial))
                {
                    // get all the queued requests from the web-view
                    string encodeAsJsonChecker = JsonConvert.SerializeObject(new { flushResult = !WebView.EncodesResponsesAsJson });
                    string raw = await WebView.EvaluateJavascriptFunctionAsync("comm.flush", encodeAsJsonChecker).ConfigureAwait(false);
                    RequestContext[] requests = JsonConvert.DeserializeAnonymousType(raw, new RequestContext[0]);

                    // go through them and execute the mapped actions
                    foreach (RequestContext request in requests)
                    {
                        try
                        {
                            // A void action returns null and so is not awaited. Each failing
                            // request is reported so the others still run.
                            Task task = (Task)request.Action.Invoke(request.Controller, request.Parameters);
                            // Requests run strictly in order, and each one is awaited before the
                            // next starts. An action that returns anything other than Task or void
                            // fails the cast and is reported like any other error.
                            if (task != null) await task.ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            // MethodInfo.Invoke wraps exceptions thrown synchronously by the
                            // action in TargetInvocationException, so the inner exception is
                            // unwrapped for filtering and for the message; exceptions from an
                            // awaited task arrive unwrapped.
                            Exception error = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                            Debug.WriteLine(error.ToString());
                            // A reset by the user (a new scan) aborts connections and cancels
                            // work on purpose; that is not reported.
                            if (!(error is ConnectionAbortedException || error is OperationCanceledException))
                                RespondWithError(error.Message);
                        }
                    }
                    return;
                }
            }

            // something has gone wrong if we get here
        }

        #region Web comm

        public void Respond(string responseRoute, object value)
        {
            // Both values are serialized to JSON text, so they reach comm.receive as script
            // literals; for example, route "alert" is passed as "\"alert\"". The returned task is
            // not awaited, so this method returns before the page runs the call.
            string route = JsonConvert.SerializeObject(responseRoute);
            string v = JsonConvert.SerializeObject(value);
            WebView.EvaluateJavascriptFunctionAsync("comm.receive", route, v);
        }

        public void RespondWithError(string errorMessage)
        {
            // On the "alert" route the page receives {"type":"error","message":...}.
            var value = new
            {
                type = "error",
                message = errorMessage
            };
            Respond("alert", value);
        }

        #endregion

        #region API methods

        internal string GetDeviceId(Guid accessPointId)
        {
            // Returns the serial id from the latest advertisement for that access point; an id
            // that was never advertised throws KeyNotFoundException.
            return AccessPointNlightIds[accessPointId];
        }

        public async Task<AccessPointClient> GetAccessPointClientAsync(Guid id, bool autoConnect = true)
        {
            // get or create a new client
            AccessPointClient client;
            // The lock covers only lookup and creation, so concurrent callers for one id share a
            // single instance. The connect below is awaited outside the lock, because C# does not
            // allow await inside a lock.
            lock (Clients)
            {
                if (!Clients.TryGetValue(id, out client))
                {
                    try
                    {
                        string nlightId = AccessPointNlightIds[id];
                        client = new AccessPointClient(id, nlightId, BleAdapter, 3);

                        if (LatestDeviceCount.ContainsKey(id))
                        {
                            // Seeds the new client with the last advertised device count, when one
                            // is known.
                            client.LastUsedClientDeviceCount = LatestDeviceCount[id];
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // device's no longer in range
                        throw new ConnectionFailureException("Fixture unavailable for connection");
                    }
                    Clients[id] = client;
                }
            }

            // begin connection, causing delay
            if (autoConnect)
            {
                // Also runs for cached clients, on every call with autoConnect. If it throws, the
                // client stays cached and LastUsedClient keeps its previous value.
                await client.ConnectAsync().ConfigureAwait(false);
            }

            LastUsedClient = client;

            return client;
        }

        /// <summary>
        /// Set by every successful GetAccessPointClientAsync call, including calls with autoConnect
        /// false; the reset methods leave it untouched.
        /// </summary>
        public AccessPointClient LastUsedClient { get; set; }


        #endregion API methods
    }
}
