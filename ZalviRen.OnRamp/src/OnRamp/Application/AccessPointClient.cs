using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.Utils.Logging;

namespace ZalviRen.OnRamp.Application
{
    /// <summary>
    /// The OnRamp client of one nIO-BT access point, on the nIO-BT client of the zone library.
    /// The web view knows devices by their id strings, so the members the controllers call with
    /// such a string take it here and hand the typed id on; everything else is the base client's.
    /// </summary>
    public class AccessPointClient : NioBtClient
    {
        private static readonly ILog Log = LogProvider.For<AccessPointClient>();

        private readonly int _connectionAttempts;

        /// <summary>
        /// Set by a disconnect request, so a connection attempt it breaks off reports an abort
        /// rather than a failure.
        /// </summary>
        private volatile bool _connectionAborted;

        /// <summary>
        /// Raised after a refreshed discovery when the access point advertised another number of
        /// devices than were found.
        /// </summary>
        public new event EventHandler DiscoveryDeviceCountMismatch = (s, e) => { };

        /// <summary>
        /// Takes the access point's peripheral from the adapter's scanned devices; First throws
        /// InvalidOperationException when it is no longer among them. OnRamp has no PIN entry, so
        /// the access point is unlocked with the base client's empty code.
        /// </summary>
        public AccessPointClient(Guid accessPointId, string nlightId, IBleAdapter adapter, int connectionAttempts)
            : base(null, accessPointId, new DeviceId(nlightId), FindPeripheral(accessPointId, adapter), CurrentOperatingSystem())
        {
            _connectionAttempts = connectionAttempts;
        }

        /// <summary>
        /// The number of devices the access point last advertised before this client connected;
        /// 0 until App sets it.
        /// </summary>
        public int LastUsedClientDeviceCount { get; set; }

        /// <summary>
        /// The nLight id of the access point itself, as the web view shows it.
        /// </summary>
        public new string AccessPointId
        {
            get { return base.AccessPointId.ToString(); }
        }

        private static BleDeviceBase FindPeripheral(Guid accessPointId, IBleAdapter adapter)
        {
            lock (adapter.Devices)
            {
                return adapter.Devices.First(device => device.Id == accessPointId);
            }
        }

        private static IApplicationInfoEnum.OsType CurrentOperatingSystem()
        {
            var app = App.GetInstance;
            return (app == null || app.ApplicationInfo == null) ? IApplicationInfoEnum.OsType.Unknown : app.ApplicationInfo.OsType;
        }

        /// <summary>
        /// Connects and unlocks the access point, trying up to the number of attempts given at
        /// construction. An open, unlocked connection is kept as it is. A disconnect request during
        /// an attempt ends it with ConnectionAbortedException; other failures end, after the last
        /// attempt, with ConnectionFailureException.
        /// </summary>
        public new async Task ConnectAsync()
        {
            if (BtLink.IsCommunicating && HasBeenAuthenticated)
            {
                return;
            }

            _connectionAborted = false;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await base.ConnectAsync().ConfigureAwait(false);
                    return;
                }
                catch (Exception) when (_connectionAborted)
                {
                    throw new ConnectionAbortedException("The connection to the access point was reset");
                }
                catch (Exception ex) when (attempt < _connectionAttempts)
                {
                    Log.Warn($"Connection attempt {attempt} of {_connectionAttempts} failed: {ex.Message}");
                }
                catch (ConnectionFailureException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new ConnectionFailureException("Could not connect to the access point", ex);
                }
            }
        }

        /// <summary>
        /// Closes the connection; a connection attempt still running ends as aborted.
        /// </summary>
        public new Task DisconnectAsync()
        {
            _connectionAborted = true;
            return base.DisconnectAsync();
        }

        /// <summary>
        /// Closes the connection as DisconnectAsync does, first stopping the keep-alives on every
        /// platform, since the access point only lets go of the link once they stop.
        /// </summary>
        public async Task ForceBleDisconnectAsync()
        {
            _connectionAborted = true;
            await ForceDisconnectAsync().ConfigureAwait(false);
            await base.DisconnectAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the online zone devices, read again from the access point when forceRefresh is
        /// set. A refreshed discovery that finds another number of devices than the access point
        /// last advertised raises DiscoveryDeviceCountMismatch. Light-level samples are not part of
        /// discovery in this client; callers pass false.
        /// </summary>
        public async Task<ZoneDevice[]> GetZoneDevicesAsync(bool forceRefresh = false, bool includeLightLevel50mSSamples = false)
        {
            var devices = await base.GetZoneDevicesAsync(cachedOkay: !forceRefresh, includeOffline: false).ConfigureAwait(false);

            if (forceRefresh && LastUsedClientDeviceCount > 0 && devices.Length != LastUsedClientDeviceCount)
            {
                Log.Warn($"Access point advertised {LastUsedClientDeviceCount} devices, discovery found {devices.Length}");
                DiscoveryDeviceCountMismatch(this, EventArgs.Empty);
            }

            return devices;
        }

        /// <summary>
        /// The typed id of a device id string from the web view.
        /// </summary>
        public DeviceId GetDeviceId(string deviceId)
        {
            return new DeviceId(deviceId);
        }

        public Task<string> ReadUserLabelAsync(string deviceId)
        {
            return ReadUserLabelAsync(GetDeviceId(deviceId));
        }

        public Task WriteUserLabel(string deviceId, string newLabel)
        {
            return WriteUserLabel(GetDeviceId(deviceId), newLabel);
        }

        public Task CurtsyOutputDeviceManuallyAsync(string deviceId, SettingsPayload payload)
        {
            return CurtsyOutputDeviceManuallyAsync(GetDeviceId(deviceId), payload);
        }

        /// <summary>
        /// The scenes of every scene selector and graphic wallpod, by device id string.
        /// </summary>
        public new async Task<Dictionary<string, List<SceneFileInfo>>> ReadDeviceScenes()
        {
            var scenes = await base.ReadDeviceScenes().ConfigureAwait(false);
            return scenes.ToDictionary(entry => entry.Key.ToString(), entry => entry.Value);
        }

        public Task<bool> PlayGFXScene(int buttonId, string deviceId, bool isPlay)
        {
            return PlayGFXScene(buttonId, GetDeviceId(deviceId), isPlay);
        }

        public Task<bool> PlaynPODMScene(int buttonId, string deviceId, bool isPlay)
        {
            return PlaynPODMScene(buttonId, GetDeviceId(deviceId), isPlay);
        }
    }
}
