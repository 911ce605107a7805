// Stand-in for a WRC (Bluetooth mesh) device: its smartphone provisioning service, as 004's
// WrcSmartphoneProvisioningDeviceLink and WrcSmartphoneProvisioningClient use it. Not the device's
// code.
using System;
using System.Linq;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.Utils.Logging;

namespace WrcStandIn
{
    /// <summary>
    /// The smartphone provisioning service of a device that started a network: an authenticated
    /// phone that writes the passcode to the generate characteristic becomes a node of the network
    /// (a configuration device with the configuration passcode, a control device with the control
    /// passcode) and then reads its address, UUID and device key and the network's keys.
    /// </summary>
    public class SmartphoneProvisioningService
    {
        private static readonly ILog Log = LogProvider.For<SmartphoneProvisioningService>();

        private readonly WrcStandInDevice _device;

        public SmartphoneProvisioningService(WrcStandInDevice device)
        {
            _device = device;
            var state = device.State;
            device.OnWrite(WrcSmartphoneProvisioningDeviceLink.GenerateConfigDevice, WrcStandInDevice.Access.Configuration,
                passcode => Generate(passcode, false));
            device.OnWrite(WrcSmartphoneProvisioningDeviceLink.GenerateControlDevice, WrcStandInDevice.Access.Authenticated,
                passcode => Generate(passcode, true));
            OnNodeRead(WrcSmartphoneProvisioningDeviceLink.ReadUnicastAddress, node => BitConverter.GetBytes(node.Address));
            OnNodeRead(WrcSmartphoneProvisioningDeviceLink.ReadUUID, node => node.Uuid);
            OnNodeRead(WrcSmartphoneProvisioningDeviceLink.ReadDeviceKey, node => node.DeviceKey);
            OnNodeRead(WrcSmartphoneProvisioningDeviceLink.ReadNetworkKey, node => state.NetworkKey);
            OnNodeRead(WrcSmartphoneProvisioningDeviceLink.ReadIvIndex, node => state.IvIndex);
            OnNodeRead(WrcSmartphoneProvisioningDeviceLink.ReadControlAppKey, node => state.ControlApplicationKey);
            OnNodeRead(WrcSmartphoneProvisioningDeviceLink.ReadConfigAppKey, node => node.IsControlOnly ? new byte[0] : state.ConfigApplicationKey);
        }

        private void Generate(byte[] passcode, bool controlOnly)
        {
            var state = _device.State;
            var expected = controlOnly ? state.ControlPasscode : state.ConfigurationPasscode;
            if (!state.NetworkStarted || !passcode.SequenceEqual(expected))
            {
                Log.Warn($"{state.Name}: {(controlOnly ? "control" : "configuration")} device refused");
                return;
            }
            _device.Session.Node = state.AddSmartphone(controlOnly);
            Log.Info($"{state.Name}: phone joined as node {_device.Session.Node.Address:x4}");
        }

        /// <summary>
        /// A read about the phone's node answers no bytes until the phone generated its device.
        /// </summary>
        private void OnNodeRead(Guid characteristic, Func<WrcNode, byte[]> read)
        {
            _device.OnRead(characteristic, WrcStandInDevice.Access.Authenticated,
                () => _device.Session.Node == null ? new byte[0] : read(_device.Session.Node));
        }
    }
}
