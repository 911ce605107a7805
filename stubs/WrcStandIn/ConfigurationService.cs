// Stand-in for a WRC (Bluetooth mesh) device: its configuration service, as 004's
// WrcJalrotraConfigDeviceLink and WrcJalrotraConfigClient use it. Not the device's code.
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;

namespace WrcStandIn
{
    /// <summary>
    /// The configuration service: start a new network, restore the manufacturing defaults, set the
    /// configuration and control passcodes, read the control passcode and the firmware number,
    /// curtsy, enter PB-GATT mode, and take a firmware image through the OTA action, raw data and
    /// acknowledge sequence. Everything but curtsying and reading needs a phone authenticated with
    /// the configuration passcode.
    /// </summary>
    public class ConfigurationService
    {
        public static readonly Guid OtaDeviceAck = Guid.Parse("1d8db4c1-7d07-4a00-9eb0-59d1cf738036");
        public static readonly Guid EnterPbGattMode = Guid.Parse("c405c718-c4a0-45d3-8e9a-1f71373c74e3");
        public static readonly Guid ControlDevicePassCode = Guid.Parse("e0741e3d-b8c6-4f1e-954c-2e6b19d3df73");
        public static readonly Guid ReadFirmwareNumber = Guid.Parse("008b7e38-7309-40a6-b6f7-5129e8275867");

        private static readonly ILog Log = LogProvider.For<ConfigurationService>();

        /// <summary>
        /// A firmware image's offset comes before its bytes in each raw data packet.
        /// </summary>
        private const int OffsetSize = sizeof(int);

        /// <summary>
        /// The device restarts this long after it acknowledged an activation.
        /// </summary>
        private const int RestartDelayMilliseconds = 200;

        private readonly WrcStandInDevice _device;

        /// <summary>
        /// The image being received (null when no update runs), whether it is the application's,
        /// and the version it holds once verified.
        /// </summary>
        private List<byte> _image;
        private bool _imageIsApplication;
        private byte[] _verifiedVersion;

        public ConfigurationService(WrcStandInDevice device)
        {
            _device = device;
            var state = device.State;
            device.OnWrite(WrcJalrotraConfigDeviceLink.StartNewNetwork, WrcStandInDevice.Access.Configuration, _ =>
            {
                state.StartNewNetwork();
                Log.Info($"{state.Name}: started a new network, site id {state.SiteId:x4}");
                device.Advertise();
            });
            device.OnWrite(WrcJalrotraConfigDeviceLink.RestoreManufacturing, WrcStandInDevice.Access.Configuration, _ =>
            {
                state.RestoreManufacturingDefaults();
                Log.Info($"{state.Name}: manufacturing defaults restored");
                device.Advertise();
            });
            device.OnWrite(WrcJalrotraConfigDeviceLink.ConfigurationDevicePassCode, WrcStandInDevice.Access.Configuration, passcode => SetPasscode(passcode, false));
            device.OnWrite(ControlDevicePassCode, WrcStandInDevice.Access.Configuration, passcode => SetPasscode(passcode, true));
            device.OnRead(ControlDevicePassCode, WrcStandInDevice.Access.Authenticated, () => state.ControlPasscode);
            device.OnRead(ReadFirmwareNumber, WrcStandInDevice.Access.Authenticated, state.FirmwareInformation);
            device.OnWrite(WrcJalrotraConfigDeviceLink.Curtsy, WrcStandInDevice.Access.Authenticated, _ =>
            {
                state.Curtsies++;
                Log.Info($"{state.Name}: curtsy ({state.Curtsies})");
            });
            device.OnWrite(EnterPbGattMode, WrcStandInDevice.Access.Configuration, _ =>
            {
                state.PbGattMode = true;
                Log.Info($"{state.Name}: PB-GATT mode");
                device.Advertise();
            });
            device.OnWrite(WrcJalrotraConfigDeviceLink.OtaActionCharacteristicId, WrcStandInDevice.Access.Configuration, action => OnAction((Actions)action[0]));
            device.OnWrite(WrcJalrotraConfigDeviceLink.OtaRawDataCharacteristicId, WrcStandInDevice.Access.Configuration, OnRawData);
        }

        private void SetPasscode(byte[] passcode, bool control)
        {
            var kind = control ? "control" : "configuration";
            if (_device.State.TrySetPasscode(passcode, control))
            {
                Log.Info($"{_device.State.Name}: new {kind} passcode");
                _device.Advertise();
            }
            else
            {
                Log.Warn($"{_device.State.Name}: {kind} passcode of {passcode.Length} bytes refused");
            }
        }

        private void OnAction(Actions action)
        {
            Log.Info($"{_device.State.Name}: OTA action {action}");
            switch (action)
            {
                case Actions.StartAppUpdate:
                case Actions.StartStackUpdate:
                    _image = new List<byte>();
                    _imageIsApplication = action == Actions.StartAppUpdate;
                    _verifiedVersion = null;
                    Acknowledge(DeviceAcks.OtaStartAck);
                    break;
                case Actions.QueryWrcInfo:
                    Acknowledge(DeviceAcks.OtaInfoAck, _device.State.Mtu);
                    break;
                case Actions.FinishOta:
                    _verifiedVersion = _image == null ? null : FirmwareImage.VersionOf(_image.ToArray());
                    Acknowledge(_verifiedVersion != null ? DeviceAcks.OtaVerify : DeviceAcks.OtaRawDataNak);
                    break;
                case Actions.ActivateAndReset when _verifiedVersion != null:
                    Activate();
                    break;
                default:
                    // An abort, or an action out of turn: the update ends here.
                    _image = null;
                    _verifiedVersion = null;
                    Acknowledge(DeviceAcks.OtaRawDataNak);
                    break;
            }
        }

        /// <summary>
        /// Takes the packet's bytes at its offset: right after what came before (or over it, when
        /// the phone goes back), or answers with the offset it missed.
        /// </summary>
        private void OnRawData(byte[] packet)
        {
            if (_image == null || packet.Length < OffsetSize)
            {
                Acknowledge(DeviceAcks.OtaRawDataNak);
                return;
            }

            var offset = BitConverter.ToInt32(packet, 0);
            if (offset > _image.Count)
            {
                Acknowledge(DeviceAcks.OtaMissedPacket, _image.Count);
                return;
            }
            _image.RemoveRange(offset, _image.Count - offset);
            _image.AddRange(packet.Skip(OffsetSize));
            Acknowledge(DeviceAcks.OtaRawDataAck);
        }

        /// <summary>
        /// Runs the verified image: the device answers, restarts (dropping the link) and then
        /// advertises the new version.
        /// </summary>
        private void Activate()
        {
            var state = _device.State;
            if (_imageIsApplication)
            {
                state.AppVersion = _verifiedVersion;
            }
            else
            {
                state.StackVersion = _verifiedVersion;
            }
            Log.Info($"{state.Name}: activating {(_imageIsApplication ? "application" : "stack")} {string.Join(".", _verifiedVersion)}");
            _image = null;
            _verifiedVersion = null;
            Acknowledge(DeviceAcks.OtaActivationSuccess);
            _device.Advertise();
            _device.DropLink(RestartDelayMilliseconds);
        }

        /// <summary>
        /// Indicates the five-byte acknowledgement: the status, then a little-endian value.
        /// </summary>
        private void Acknowledge(DeviceAcks status, int value = 0)
        {
            _device.Indicate(OtaDeviceAck, new[] { (byte)status }.Concat(BitConverter.GetBytes(value)).ToArray());
        }
    }
}
