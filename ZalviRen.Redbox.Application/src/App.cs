/*
 * App is the hub between a hosted web view UI and the Bluetooth and model layers. The constructor
 * sets the process-wide JSON settings, builds the ModelsManager, BleRouter and cloud health
 * monitor, and wires router events so scan results, connection states and firmware outcomes flow
 * into the models and out to the UI through Respond. ProcessAsync is the inbound path: on a
 * "hybrid:" URL it initializes the app once, pulls queued requests from the page with comm.flush,
 * deserializes them into RequestContext objects and invokes each controller action by reflection,
 * then awaits the returned tasks together. Respond is the outbound path, calling comm.receive
 * without waiting for it. A Guid-keyed registry lets callers cancel long-running tasks and wait
 * for them to stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Foundation.Application;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Foundation.WebView;
using ZalviRen.Redbox.Application.Converters;
using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;
using ZalviRen.Redbox.Application.Models.Converters;
using ZalviRen.Utils.Network;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet;
using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;

namespace ZalviRen.Redbox.Application
{
    public class App
    {
		private static readonly ILog Log = LogProvider.For<App>();
		/// <summary>
		/// Static, so it is shared by every App instance; it throttles scan pushes to the UI, and
		/// because it starts at type initialization the first push waits until more than one second
		/// has passed.
		/// </summary>
		private static DateTime _lastScanTime = DateTime.UtcNow;
		private static DateTime _lastWrcScanTime = DateTime.UtcNow;
        public delegate void GoToAppStoreEventHandler(string url);
        public delegate void SaveDiagnosticsFileEventHandler(string frontendMessages, string backendMessages);
        public delegate void WebViewErrorEventHandler(string message, string stackTrace, Dictionary<string, string> extraData);
		/// <summary>
		/// Every event below starts with an empty handler, so invoking it works even when the host
		/// has not subscribed.
		/// </summary>
		public void SaveDiagnosticsMessagesToFile(string frontendMessages, string backendMessages)
		{
			SaveDiagnosticsToFile.Invoke(frontendMessages, backendMessages);
		}

		public void OpenAppStore(string url)
        {
            GoToAppStore.Invoke(url);
        }
        public event WebViewErrorEventHandler WebViewError = (message, stackTrace, extraData) => { };
        public event SaveDiagnosticsFileEventHandler SaveDiagnosticsToFile = (frontendMessages, backendMessages) => { };
		public event GoToAppStoreEventHandler GoToAppStore = (url) => { };
        public delegate void SendMailEventHandler();
        public event SendMailEventHandler SendMail = () => { };

        public void SendEMail()
        {
            SendMail.Invoke();
        }
        public App(IApplicationInfo info, Configuration settings, IWebView webview, IBleAdapter adapter)
        {
            // Set first and process-wide, so every later JsonConvert call uses camelCase names and
            // these converters; the delegate runs each time settings are needed and builds a fresh
            // instance, and RequestContextConverter captures this App, so constructing another App
            // replaces the settings.
            JsonConvert.DefaultSettings = delegate
            {
                var settings1 = new JsonSerializerSettings();
                settings1.ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver();
                settings1.Converters.Add(new ClsDeviceConverter());
                settings1.Converters.Add(new AccessPointDeviceConverter());
                settings1.Converters.Add(new AirLocalSettingsConverter());
                settings1.Converters.Add(new BehaviorConverter());
                settings1.Converters.Add(new BehaviorViewModelConverter());
                settings1.Converters.Add(new DeviceConverter());
                settings1.Converters.Add(new DeviceDiscoveryInfoConverter());
                settings1.Converters.Add(new DeviceIdConverter());
                settings1.Converters.Add(new EdgeDeviceConverter());
                settings1.Converters.Add(new GenericProgressViewModelConverter());
                settings1.Converters.Add(new GroupIdConverter());
                settings1.Converters.Add(new GroupTableTimestampConverter());
                settings1.Converters.Add(new PanIdConverter());
                settings1.Converters.Add(new PresetSceneTokenConverter());
                settings1.Converters.Add(new RedboxGroupConverter());
                settings1.Converters.Add(new RequestContextConverter(this));
                settings1.Converters.Add(new RedboxSiteConverter());
                settings1.Converters.Add(new TemplateConverter());
                settings1.Converters.Add(new ZoneConverter());
                settings1.Converters.Add(new WrcJalrotraConfigAccessPointConverter());
                settings1.Converters.Add(new WrcDeviceConverter());
                settings1.Converters.Add(new WrcGroupConverter());
                settings1.Converters.Add(new WrcFirmwareDataConverter());
                settings1.Converters.Add(new BleMeshProvisioningDeviceConverter());
                settings1.Converters.Add(new UnicastPoolConverter());
                settings1.Converters.Add(new BleMeshProxyDeviceConverter());
                settings1.Converters.Add(new WrcDeviceSettingsConverter());
                settings1.Converters.Add(new NConfigAccessPointDeviceConverter());
                settings1.Converters.Add(new BehaviorGroupConverter());
				settings1.Converters.Add(new EnumConverter());
				settings1.Converters.Add(new ZoneDeviceConverter());
				settings1.Converters.Add(new PresetsConverter());
				settings1.Converters.Add(new ControlsConverter());

				return settings1;
            };

            this.ApplicationInfo = info;

            this.Settings = settings;

            this.WebView = webview;

            // The fake-BLE flag and the cloud domain are read from the static Configuration
            // members, not from the settings instance stored above.
            this.Models = new ModelsManager(this, Configuration.UseFakeBLE);

            this.Ble = new BleRouter(adapter, Configuration.StopRoutingOnUncaughtExceptions);

            this.CloudHealthMonitor = new ConnectivityHealthMonitor(Configuration.CloudSettings.Domain, 80, 10000);

            this.LogMessages = new ConcurrentQueue<string>();

            if (Configuration.UseFakeBLE)
            {
                // With fake BLE the adapter must be a MockBleAdapter, or this cast throws
                // InvalidCastException and construction fails.
                this.AppSimulatorManager = new SimulatorManager(this.Ble, (MockBleAdapter)adapter, Configuration.Mocks.FakeSites, Configuration.Mocks.FakeGroups, Configuration.Mocks.FakeDevices);
                this.Models.SimulatorSiteSelected += this.AppSimulatorManager.SimulatorSiteSelected;
            }

            // Every scan batch is processed and cached, but the UI is sent the cache only when
            // more than one second has passed since the last push; with batches at 0.3 s, 0.8 s
            // and 1.4 s after a push, only the third sends. The router does not wait for this
            // async handler.
            this.Ble.ScanResponsesAvailable += async delegate(IEnumerable<IBleDevice> responses)
            {
                var calculatedResponses = await this.Models.ProcessScanResponses(responses).ConfigureAwait(false);
                if (calculatedResponses.Count() == 0)
                { 
					Log.Debug($"Flushing {calculatedResponses.Count()} scan responses to UI");
				}
                this.Models.ScanResponses.Cache(calculatedResponses);
				
                if ((DateTime.UtcNow - _lastScanTime).TotalSeconds > 1)
                {
                    SendCalculatedScanResponsesToUI();
                    _lastScanTime = DateTime.UtcNow;
                }
            };

            this.Ble.CheckOutdatedScanResponses += delegate
            {
                // Pruning pushes immediately and ignores the throttle, and does not reset
                // _lastScanTime.
                this.Models.ScanResponses.PruneCache();
                SendCalculatedScanResponsesToUI();
            };

            this.Ble.ConnectionStateChange += delegate(ConnectionState state)
            {
                // Each state is reported on two routes, plain and "wrc."-prefixed; states not
                // listed here send nothing.
                switch (state)
                {
                    case ConnectionState.Scanning:
                        this.Respond("connection:scan", null);
                        this.Respond("wrc.connection:scan", null);
                        break;
                    case ConnectionState.Connecting:
                        this.Respond("connection:connecting", null);
                        this.Respond("wrc.connection:connecting", null);
                        break;
                    case ConnectionState.Established:
                        this.Respond("connection:established", null);
                        this.Respond("wrc.connection:established", null);
                        break;
                    case ConnectionState.Dropped:
                        this.Respond("connection:dropped", null);
                        this.Respond("wrc.connection:dropped", null);
                        break;
                }
            };

            this.Ble.GroupFirmwareStateChange += async delegate(nLight.Ids.NetworkAddress address, string groupKey, bool succeeded)
            {
                // First throws InvalidOperationException when no group has this CloudId, which
                // ends the handler before anything is saved.
                Group curGroup = this.Models.Groups.First(g => g.CloudId == groupKey); //database index queries are fast
                if (succeeded)
                {
                    Dictionary<VersionType, NumericVersion> payloadValues = curGroup.LastFirmwareCloneImageVersion.GetValues();
                    curGroup.SetFirmwareUpdateStatusStable();

                    // Only version types with a non-zero version in the group's clone image are
                    // copied to the devices.
                    List<VersionType> usedTypes = payloadValues.Where(p => p.Value.ToString() != "0.0.0.0").Select(p => p.Key).ToList();
                    if (usedTypes.Count > 0)
                    {
                        // Only line-powered devices in the group are updated; each one keeps its
                        // own entries for types the image did not set.
                        List<Device> groupDevices = (await this.Models.Devices.ReadGroupAsync(groupKey).ConfigureAwait(false)).Where(d => d.IsLinePowered).ToList();
                        foreach (Device device in groupDevices)
                        {
                            Dictionary<VersionType, NumericVersion> devicePayloadValues = device.FirmwareVersionPayload.GetValues();

                            foreach (VersionType usedType in usedTypes)
                            {
                                if (devicePayloadValues.ContainsKey(usedType))
                                {
                                    devicePayloadValues[usedType] = payloadValues[usedType];
                                }
                            }
                            device.FirmwareVersionPayload = nLight.SensorNet.Packets.Metadata.VersionValuePayload.FromValues(devicePayloadValues, false);
                            await this.Models.Devices.UpdateAsync(device).ConfigureAwait(false);
                        }                            
                    }
                }
                else
                {
                    curGroup.SetFirmwareUpdateFailedFlag();
                }

                // The group is saved on both the success and the failure path.
                await this.Models.Groups.UpdateAsync(curGroup).ConfigureAwait(false);

            };

            this.Ble.GroupFirmwareStateTimedOut += async delegate (string groupKey)
            {
                // Same lookup as above; a missing group throws before the timed-out flag is set.
                Group curGroup = this.Models.Groups.First(g => g.CloudId == groupKey);
                curGroup.SetFirmwareUpdateTimedOutFlag();
                await this.Models.Groups.UpdateAsync(curGroup).ConfigureAwait(false);
            };

            // Assigned after all event wiring; GetInstance returns the most recently constructed
            // App.
            _appInstance = this;

            //Initialize Preferences
            try
            {
                // A failure here is tracked and logged but does not stop construction.
                var openCount = PreferencesHelper.StoreAppVersion(this.Version);
                Log.Info($"Current version {this.Version} has been started {openCount} time{(openCount > 1 ? "s" : "")}");
            }
            catch (Exception exception)
            {
				AppAnalytics.TrackException(exception, "Failed to process preferences");
				Log.Error("Failed to process preferences: " + exception);
            }

        }

        public ModelsManager Models { get; private set; }
        public ConnectivityHealthMonitor CloudHealthMonitor { get; private set; }

        public string Version
        {
            get
            {
                return ApplicationInfo.ApplicationVersion;
            }
        }

        public IWebView WebView { get; set; }
        /// <summary>
        /// Static, so shared across instances and set by the host rather than by this class.
        /// </summary>
        public static Object ViewController { get; set; }
        public static IPublicClientApplication AuthenticationClient { get; set; }
        public Configuration Settings { get; set; }
        public static App GetInstance
        {
            get
            {
                return _appInstance;
            }
        }

        #region Private Properties
        private static App _appInstance;
        #endregion

        #region Public Properties

        public IApplicationInfo ApplicationInfo { get; set; }

        public BleRouter Ble { get; private set; }

        public ConcurrentQueue<string> LogMessages { get; set; }

        public SimulatorManager AppSimulatorManager { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// The host replaces these no-op delegates with platform share and alert implementations.
        /// </summary>
        public Action<string, string, Action<string>> ShareAction = (_, __, ___) => { };

        public Action<byte[], string, Action<string>> ShareFileBinaryAction = (_, __, ___) => { };

        public Action<string, string> DisplayNativeAlertAction = (_, __) => { };

		private bool _initialized;
		/// <summary>
		/// Holds the in-flight Init started by ProcessAsync so later messages await the same task.
		/// </summary>
		private Task _initTask = null;

		/// <summary>
		/// Initializes the models, then starts the BleRouter and the cloud health monitor.
		/// </summary>
		public async Task Init()
		{
			// The flag is set only after all three steps succeed, so if InitAsync throws, the
			// router and monitor are not started and a later call runs Init again.
			if (_initialized)
			{
				return;
			}

			await this.Models.InitAsync().ConfigureAwait(false);
			this.Ble.StartRouting();
			this.CloudHealthMonitor.Start();
			_initialized = true;
		}

        public IBleAdapter GetAdapter()
        {
            return this.Ble.Adapter;
        }

        public IController GetController(string name)
        {
            // The name is resolved inside the Controllers namespace; Type.GetType with
            // throwOnError true throws when no such type exists, and the controller must have a
            // constructor taking an App.
            Type controllerType = Type.GetType("ZalviRen.Redbox.Application.Controllers." + name, true);
            IController controller = (IController)Activator.CreateInstance(controllerType, this);
            return controller;
        }

        #endregion

        #region Private Method

        private void SendCalculatedScanResponsesToUI()
        {
            // Each cached device's Rssi is replaced with its averaged value before filtering, so
            // the thresholds below use the average, not the last reading.
            foreach (IBleDevice scanResponse in this.Models.ScanResponses)
            {
                scanResponse.Rssi = this.Models.ScanResponses.AverageRssi(scanResponse.Id);
            }

            // A type with no matching devices is not sent at all, so the UI keeps what it last
            // received for that route.
            var nConfigAccessPoints = this.Models.ScanResponses.Where(d => d is NConfigDevice).ToArray();
            if (nConfigAccessPoints.Length > 0)
            {
                Respond("nconfig.accessPoints", nConfigAccessPoints);
            }

            var accessPoints = this.Models.ScanResponses.Where(d => d is RedboxDevice).ToArray();
            if (accessPoints.Length > 0)
            {
                Respond("accessPoints", accessPoints);
            }

            // WRC device types must be strictly above the very-low signal threshold; the other
            // types are sent regardless of signal.
            var wrcJalrotraConfigAccessPoints = this.Models.ScanResponses.Where(d => d is WrcJalrotraConfigDevice && d.Rssi > ScanResponseCache<IBleDevice>.SUPER_LOW_SIGNAL_STRENGTH).ToArray();
            if (wrcJalrotraConfigAccessPoints.Length > 0)
            {
                Respond("wrc.accessPointsJalrotraConfig", wrcJalrotraConfigAccessPoints);
            }

            var wrcAccessPoints = this.Models.ScanResponses.Where(d => d is BleMeshProvisioningDevice && d.Rssi > ScanResponseCache<IBleDevice>.SUPER_LOW_SIGNAL_STRENGTH).ToArray();
            if (wrcAccessPoints.Length > 0)
            {
                Respond("wrc.accessPointsPB", wrcAccessPoints);
            }

            var wrcProxyAccessPoints = this.Models.ScanResponses.Where(d => d is BleMeshProxyDevice && d.Rssi > ScanResponseCache<IBleDevice>.SUPER_LOW_SIGNAL_STRENGTH).ToArray();
            if (wrcProxyAccessPoints.Length > 0)
            {
                Respond("wrc.accessPointsProxy", wrcProxyAccessPoints);
            }

            // The as-cast cannot yield null after the is-check; encrypted CLS devices are dropped
            // before sending.
            var clsAccessPoints = this.Models.ScanResponses.Where(d => d is ClsDevice).Select(d => d as ClsDevice).Where(d => !d.IsEncrypted).ToArray();
            if (clsAccessPoints.Length > 0)
            {
                Respond("cls.accessPoints", clsAccessPoints);
            }

            // Only unencrypted CLS devices are checked, and they are logged after being sent to
            // the UI.
            clsAccessPoints.Where(d => d.Tests.Any(t => !t.IsValid)).ToList().ForEach(d =>
            {
                Log.Error($"Bad CLS ADV: {d}");
            });
        }


		/// <summary>
		/// Every access takes a lock on the dictionary itself, because registration and
		/// cancellation can run on different threads.
		/// </summary>
		private Dictionary<Guid, Tuple<Task, CancellationTokenSource>> _cancellableTasks = new Dictionary<Guid, Tuple<Task, CancellationTokenSource>>();

		//Calls AddCancellableTask and returns the Guid
		public Guid RegisterCancellableTask(Task task, CancellationTokenSource cts)
        {
            var id = Guid.NewGuid();
            AddCancellableTask(id, task, cts);
            return id;
        }

        public void AddCancellableTask(Guid id, Task task, CancellationTokenSource cts)
        {
            lock (_cancellableTasks)
            {
                // An existing entry with the same id is replaced without cancelling it.
                _cancellableTasks[id] = new Tuple<Task, CancellationTokenSource>(task, cts);
            }
        }
		
		public async Task CancelTaskAndWait(Guid id)
		{
            // An id that is unknown, or whose task completed and was swept by an earlier cancel,
            // has nothing left to cancel.
            Tuple<Task, CancellationTokenSource> taskAndCTSTuple;
            lock (_cancellableTasks)
            {
                if (!_cancellableTasks.TryGetValue(id, out taskAndCTSTuple))
                {
                    return;
                }
            }
            var task = taskAndCTSTuple.Item1;
            var cts = taskAndCTSTuple.Item2;

			// Cancelling happens outside the lock so a task that calls back into this registry
			// while stopping cannot deadlock on it.
			cts.Cancel();

			try
			{
				// Only cancellation exceptions are swallowed (TaskCanceledException derives from
				// OperationCanceledException); any other failure propagates, skipping the sweep
				// and the dispose below.
				await task;
			}
			catch (OperationCanceledException)
			{
                // this is a successfull cancellation
			}

            // The sweep removes every completed task, not only this one, so a later call for an
            // already finished id returns early; ids are collected first because a Dictionary
            // cannot be modified while it is enumerated.
            List<Guid> idsToRemove = new List<Guid>();
            lock (_cancellableTasks)
            {
                foreach(var kvp in _cancellableTasks)
                {
                    if (kvp.Value.Item1.IsCompleted)
                    {
                        idsToRemove.Add(kvp.Key);
                    }
                }
            }
            lock (_cancellableTasks)
            {
                foreach(var i in idsToRemove)
                {
                    if (_cancellableTasks.ContainsKey(i))
                    {
                        _cancellableTasks.Remove(i);
                    }
                }
            }
            // The token source is disposed only after the task has finished, so the task never
            // observes a disposed source.
            cts?.Dispose();
		}
        /// <summary>
        /// Log javascript Exceptions
        /// Message: javascript Exception message
        /// StackTrace: javascript Exception stack trace
        /// ExtraData: string Dictionary of js logging event variables
        /// </summary>
        /// <param name="message"></param>
        /// <param name="stackTrace"></param>
        /// <param name="extraData"></param>
        public void LogJavascriptException(string message, string stackTrace, Dictionary<string, string> extraData)
        {
            // Forwards to the host's handler; the empty default handler means this works without a
            // subscriber.
            this.WebViewError(message, stackTrace, extraData);
        }


		public async Task ProcessAsync(string url)
        {
			// Intialize the app on first message received. Race conditions!
			if (!_initialized && _initTask == null)
			{
				_initTask = this.Init();
			}

			if (_initTask != null)
			{
				await _initTask.ConfigureAwait(false);
				_initTask = null;
			}

            // After initialization, URLs without the "hybrid:" prefix, or whose suffix is not an
            // integer such as "hybrid:abc", are ignored.
            if (url.StartsWith("hybrid:"))
            {
                int index;
                if (int.TryParse(url.Substring("hybrid:".Length), out index))
                {
                    // Serialized with the camelCase defaults, this gives
                    // {"universalBase64Encoding":true} when the web view does not encode responses
                    // as JSON.
                    var invokationId = JsonConvert.SerializeObject(new { UniversalBase64Encoding = !this.WebView.EncodesResponsesAsJson });

					var serializedRequests = await this.WebView.EvaluateJavascriptFunctionAsync("comm.flush", invokationId).ConfigureAwait(false);

					var requests = new RequestContext[] { };

					try
					{
						// A malformed batch is tracked, logged and rethrown, so none of its
						// requests run.
						requests = JsonConvert.DeserializeObject<RequestContext[]>(serializedRequests);
					}
					catch (System.Exception ex)
					{
						AppAnalytics.TrackException(ex, "Bad JSON");
						Log.Error(ex.ToString());
						throw;
					}
                    
					var tasks = new List<Task>();

					foreach (var request in requests)
					{
						try
						{
							//Create detail string for logging, [x,x,x] for list length, {Json} for json objects
							string detailString = "(";
							List<string> detailList = new List<string>();
							//Don't log array buffers for firmware uploads
							if (request.FullControllerName.Contains("ApplicationController"))
							{
								// Diagnostics and file-sharing calls carry large payloads, so
								// their parameters log only as "(params)".
								if (request.ActionName.Contains("SendDiagnostics") || request.ActionName.Contains("ShareFile"))
								{
									detailList.Add("params");
									goto FullRequest;
								}
							}
							foreach (object detail in request.Parameters)
							{
								// Arrays such as byte[] are IList but not constructed generic
								// types, so they fall through to ToString and log their type name.
								if (detail is System.Collections.IList && detail.GetType().IsConstructedGenericType)
								{
									var listDetail = (detail as System.Collections.IList).Cast<object>().ToList();
									detailList.Add($"[{listDetail.Count}]");
								}
								else if (detail is JToken)
								{
									detailList.Add("{Json}");
								}
								else
								{
									detailList.Add(detail == null ? "null" : detail.ToString());
								}
							}
							FullRequest:
							detailString += String.Join(", ", detailList) + ")";
							Log.Info("###Controller call: " + request.FullControllerName + "/" + request.ActionName + detailString);
						}
						catch (System.Exception ex)
						{
							AppAnalytics.TrackException(ex, "Failed to log controller call", new Dictionary<string, string>
							{
								["controllerName"] = request.FullControllerName,
								["actionName"] = request.ActionName
							});

							// A logging failure is recorded but does not stop the request from
							// being invoked below.
							Log.Error($"Failed to log controller call for { serializedRequests }: " + ex.ToString());
						}

						try
						{
							// Actions returning void give null and are not awaited; a failure to
							// invoke is rethrown, which stops the remaining requests in the batch
							// and leaves already started tasks unawaited.
							Task task = (Task)request.Action.Invoke(request.Controller, request.Parameters);
							if (task != null)
							{
								tasks.Add(task);
							}
						}
						catch (System.Exception ex)
						{
							AppAnalytics.TrackException(ex, "Failed to invoke", new Dictionary<string, string>
							{
								["controllerName"] = request.FullControllerName,
								["actionName"] = request.ActionName
							});

							Log.Error("!!!Failed to invoke controller->method from the UI!!!: " + ex.ToString());
							throw;
						}
					}

					try
					{
						// All started actions run concurrently; a failure in any is tracked and
						// logged with every request's parameters in the batch, but is not rethrown
						// to the caller.
						await Task.WhenAll(tasks.ToArray()).ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						AppAnalytics.TrackException(ex, "Unknown error");
						Log.Error(ex.ToString());
						foreach (var request in requests)
						{
							if (request.Parameters.Length > 0)
							{
								foreach (var param in request.Parameters)
								{
									Log.Error("Parameter: " + (param == null ? "null" : param.ToString()));
								}
							}
						}
					}
				}
            }
        }

        public void DisplayNativeAlert(string title, string message)
        {
            this.DisplayNativeAlertAction(title, message);
        }

        public void RespondWithError(string errorMessage)
        {
            // Serialized with camelCase names, the UI receives {"alertType":"error","message":...}
            // on the "alert" route.
            this.Respond("alert", new
            {
                AlertType = "error",
                Message = errorMessage
            });
        }

        public void RespondWithError(string errorTitle, string errorMessage)
        {
            this.Respond("alert", new
            {
                AlertType = "error",
                Title = errorTitle,
                Message = errorMessage
            });
        }

		/// <summary>
		/// Sends a message without a value back to the UI
		/// </summary>
		/// <param name="responseRoute"></param>
		public void Respond(string responseRoute)
		{
			this.Respond(responseRoute, null);
		}

		/// <summary>
		/// Sends a message back to the UI
		/// </summary>
		/// <param name="responseRoute"></param>
		/// <param name="value"></param>
		public void Respond(string responseRoute, object value)
		{
			// Both arguments are passed as JSON text, so the route arrives as a quoted string
			// literal and a null value as null.
			var responseRouteJson = JsonConvert.SerializeObject(responseRoute);
			var valueJson = JsonConvert.SerializeObject(value);

			//fire-and-forget to prevent thread blocking
			this.WebView.EvaluateJavascriptFunctionAsync("comm.receive", responseRouteJson, valueJson).ConfigureAwait(false);
		}
        #endregion

    }
}
