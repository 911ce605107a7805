using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.Foundation;
using ZalviRen.BluetoothLE.Zone.Type;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Settings;
using ZalviRen.nLight.SensorNet.Scenes;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Utils.Logging;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Bluetooth client for an nIO-BT (nConfig) access point. The link is the plain nIO-BT link
    /// with keep-alives; after connecting, the access point is unlocked with the PIN code.
    /// </summary>
    public class NioBtClient : NlightBleClient<NlightBleLink>, IBleClient
    {
        private static readonly ILog Log = LogProvider.For<NioBtClient>();

        /// <summary>
        /// The PIN code the access point is unlocked with on every connection.
        /// </summary>
        private readonly string _pinCode;

        /// <summary>
        /// Raised when the access point reports another number of devices than discovery found.
        /// </summary>
        public event EventHandler DiscoveryDeviceCountMismatch = (s, e) => { };

        public NioBtClient(string pinCode, Guid accessPointId, DeviceId serialId, BleDeviceBase device, IApplicationInfoEnum.OsType operatingSystem)
            : base(accessPointId, serialId, device, operatingSystem)
        {
            _pinCode = pinCode;
        }

        public override NlightBleLink InitBleAdapter(BleDeviceBase device)
        {
            return new NlightBleLink(device);
        }

        /// <summary>
        /// Starts the keep-alives that hold the nIO-BT connection open, then unlocks the access
        /// point. Returns null when the PIN code is refused or the exchange fails.
        /// </summary>
        public override async Task<object> PostConnectAsync()
        {
            BtLink.StartKeepAlives();

            try
            {
                return await PerformSecurityHandshake().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error($"PIN code authentication failed: {ex}");
                return null;
            }
        }

        public override async Task PostDisconnectAsync()
        {
            // The next connection has to unlock the access point again.
            _authenticated = false;
            await BtLink.StopKeepAlives().ConfigureAwait(false);
        }

        /// <summary>
        /// The nIO-BT has no disconnect request; without keep-alives it drops the connection
        /// itself.
        /// </summary>
        public override async Task ForceDisconnectAsync()
        {
            await BtLink.StopKeepAlives().ConfigureAwait(false);
        }

        /// <summary>
        /// Authenticates the PIN code; the accepted code is the authentication object, null when
        /// the access point refuses it.
        /// </summary>
        public override async Task<object> PerformSecurityHandshake()
        {
            var pinCode = _pinCode ?? string.Empty;

            if (await AuthenticatePinCodeAsync(pinCode).ConfigureAwait(false))
            {
                return pinCode;
            }

            Log.Error("nIO-BT refused the PIN code");
            return null;
        }

        /// <summary>
        /// Retrieves the zone devices of this access point.
        /// </summary>
        /// <param name="cachedOkay">If false, always re-read the devices.</param>
        /// <param name="includeOffline">Whether to return offline devices.</param>
        /// <param name="alwaysFetchFromDevice">If true, always re-read the devices.</param>
        /// <param name="onlyReadCache">If true, return the cached devices without asking the access point, once there are any.</param>
        /// <param name="reconnect">If true, connect again first when the link was lost.</param>
        /// <param name="badSyncDetection">If true, compare the access point's device count with the devices found.</param>
        public async Task<ZoneDevice[]> GetZoneDevicesAsync(bool cachedOkay = true, bool includeOffline = false,
            bool alwaysFetchFromDevice = false, bool onlyReadCache = false, bool reconnect = false, bool badSyncDetection = false)
        {
            if (onlyReadCache && ZoneDevices.Any())
            {
                return ZoneDevices.Where(dev => includeOffline || dev.IsOnline).ToArray();
            }

            if (reconnect && !BtLink.IsCommunicating)
            {
                await ConnectAsync().ConfigureAwait(false);
            }

            var devices = await base.GetZoneDevicesAsync(cachedOkay && !alwaysFetchFromDevice, includeOffline).ConfigureAwait(false);

            if (badSyncDetection)
            {
                var status = await ReadDeviceStatusAsync(AccessPointId, default(StatusIdentifier)).ConfigureAwait(false);
                var expectedCount = GetDeviceCount(status);
                var foundCount = ZoneDevices.Count(dev => dev.IsOnline);

                if (expectedCount != foundCount)
                {
                    Log.Warn($"Access point reports {expectedCount} devices, discovery found {foundCount}");
                    DiscoveryDeviceCountMismatch(this, EventArgs.Empty);
                }
            }

            return devices;
        }

        /// <summary>
        /// Reads the user label of a device and keeps it on the cached zone device.
        /// </summary>
        /// <exception cref="DeviceConfigReadWriteException">The device did not answer.</exception>
        public async Task<string> ReadUserLabelAsync(DeviceId deviceId)
        {
            UserLabelAndFirmwareNumberPayload payload;
            try
            {
                payload = await ReadUserLabelAndFirmwareNumberAsync(deviceId).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException ex)
            {
                throw new DeviceConfigReadWriteException($"Could not read the user label of {deviceId}", ex);
            }

            var device = ZoneDevices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (device != null)
            {
                device.UserLabelAndFirmwareNumberPayload = payload;
            }

            return payload.GetUserLabel();
        }

        /// <summary>
        /// Writes the user label of a device.
        /// </summary>
        /// <exception cref="DeviceConfigReadWriteException">The device did not answer.</exception>
        public async Task WriteUserLabel(DeviceId deviceId, string newLabel)
        {
            try
            {
                await WriteUserLabelAsync(deviceId, newLabel).ConfigureAwait(false);
            }
            catch (NoPacketResponseReceivedException ex)
            {
                throw new DeviceConfigReadWriteException($"Could not write the user label of {deviceId}", ex);
            }
        }

        public Task<StatusValueCollection> ReadDeviceStatusInfoAsync(DeviceId deviceId)
        {
            return ReadDeviceStatusAsync(deviceId, StatusIdentifier.Pole);
        }

        public Task WriteDefaultSettingAsync(DeviceId deviceId, SettingsPayload settings, bool applyNow = false)
        {
            return WriteDefaultSettingsAsync(deviceId, settings, applyNow);
        }

        public Task WriteMasterSettingAsync(DeviceId deviceId, SettingsPayload settings)
        {
            return WriteMasterSettingsAsync(deviceId, settings);
        }

        public Task CurtsyOutputDeviceAsync(DeviceId deviceId, SettingsPayload payload)
        {
            return CurtsyOutputDeviceManuallyAsync(deviceId, payload);
        }

        /// <summary>
        /// Exerts one pole of a device as a wallpod would.
        /// </summary>
        public Task WriteVirtualWallpod(DeviceId deviceId, int poleNumber, byte dimValue, OnOffUpDown onOffUpDown)
        {
            return ExertDeviceAsync(deviceId, poleNumber, onOffUpDown, dimValue);
        }

        /// <summary>
        /// Reads the scene of each button (1 to the pole count) of every supported, online scene
        /// selector and graphic wallpod of the zone (discovered first when none is known yet). A
        /// button without a scene gets an empty, unconfigured file.
        /// </summary>
        public async Task<Dictionary<DeviceId, List<SceneFileInfo>>> ReadDeviceScenes()
        {
            var result = new Dictionary<DeviceId, List<SceneFileInfo>>();
            var sceneDevices = (await GetZoneDevicesAsync().ConfigureAwait(false)).Where(d => d.IsSupported && (d.IsSceneSelector || d.IsGraphicWallpod)).ToList();

            foreach (var device in sceneDevices)
            {
                var scenes = new List<SceneFileInfo>();

                for (var buttonId = 1; buttonId <= device.PoleCount; buttonId++)
                {
                    // Graphic wallpods name their files by button number, scene selectors recall
                    // scenes by a zero-based index.
                    var sceneFile = device.IsGraphicWallpod
                        ? await ReadGraphicWallpodSceneFileAsync(device.DeviceId, buttonId, device.SceneFileVersion).ConfigureAwait(false)
                        : await ReadnSceneSelectorSceneFileAsync(device.DeviceId, buttonId - 1, device.SceneFileVersion).ConfigureAwait(false);

                    scenes.Add(sceneFile != null
                        ? new SceneFileInfo(buttonId, sceneFile, true)
                        : new SceneFileInfo(buttonId, new SceneFile(SceneFileHeader.FromValues(device.SceneFileVersion, $"Scene {buttonId}", SceneType.Disabled, SceneExpirationTime.Never), new List<SceneLine>())));
                }

                result[device.DeviceId] = scenes;
            }

            return result;
        }

        public Task<bool> WriteGFXSceneAsync(DeviceId deviceId, int buttonId, SceneFile file)
        {
            return WriteGraphicWallpodSceneFileAsync(deviceId, buttonId, file);
        }

        public Task<bool> WritenPODMSceneAsync(DeviceId deviceId, int buttonId, bool isDelete, List<SceneLine> lines, int crc16)
        {
            return WriteSceneSelectorSceneAsync(deviceId, buttonId, isDelete, lines, crc16);
        }

        public Task<bool> DeleteSceneFile(DeviceId deviceId, int buttonId, bool isGraphicWallpod)
        {
            return DeleteScene(deviceId, buttonId, isGraphicWallpod);
        }

        public Task RefershGFXDisplay(DeviceId deviceId)
        {
            return RefershGFXData(deviceId);
        }

        public Task<bool> PlayGFXScene(int buttonId, DeviceId deviceId, bool isPlay)
        {
            return ExecuteSceneGFX(buttonId, deviceId, isPlay);
        }

        public Task<bool> PlaynPODMScene(int buttonId, DeviceId deviceId, bool isPlay)
        {
            return ExecuteSceneSelectorScene(buttonId, deviceId, isPlay);
        }
    }
}
