// Stand-in for a WRC (Bluetooth mesh) device: its key exchange service, as 004's
// WrcJalrotraConfigDeviceLink and WrcSmartphoneProvisioningDeviceLink use it. Not the device's code.
using System;
using ZalviRen.Utils.Logging;

namespace WrcStandIn
{
    /// <summary>
    /// The key exchange service: the phone writes its wrapped public key to the configuration key
    /// (or control key) characteristic, reads the device's wrapped key, then writes the passcode
    /// over the encrypted session to authenticate. A phone that authenticates with another
    /// passcode than the one its key was unwrapped with loses the link.
    /// </summary>
    public class KeyExchangeService
    {
        public static readonly Guid WriteControlKey = Guid.Parse("f774297f-3d49-4a37-b8cc-8b7f64ab98b1");
        public static readonly Guid WriteConfigurationKey = Guid.Parse("d8f69cda-c15f-458b-8ac8-ba2791d0d132");
        public static readonly Guid ReadPublicKey = Guid.Parse("4a52b04c-2272-4319-957d-9da0d75538c6");
        public static readonly Guid Authenticate = Guid.Parse("73a52a46-66a8-4ef8-82aa-a166486eba12");

        private static readonly ILog Log = LogProvider.For<KeyExchangeService>();

        private readonly WrcStandInDevice _device;

        public KeyExchangeService(WrcStandInDevice device)
        {
            _device = device;
            device.OnWrite(WriteConfigurationKey, WrcStandInDevice.Access.Open, chunk => OnKeyChunk(chunk, false));
            device.OnWrite(WriteControlKey, WrcStandInDevice.Access.Open, chunk => OnKeyChunk(chunk, true));
            device.OnRead(ReadPublicKey, WrcStandInDevice.Access.Open, () => device.Session.WrappedDeviceKey ?? new byte[0]);
            device.OnWrite(Authenticate, WrcStandInDevice.Access.Encrypted, OnAuthenticate);
        }

        private void OnKeyChunk(byte[] chunk, bool control)
        {
            var passcode = control ? _device.State.ControlPasscode : _device.State.ConfigurationPasscode;
            if (_device.Session.TakeKeyChunk(chunk, passcode, control) && !_device.Session.HasKeys)
            {
                Log.Warn($"{_device.State.Name}: the phone's key is not wrapped with this device's passcode, no session");
            }
        }

        private void OnAuthenticate(byte[] passcode)
        {
            if (_device.Session.Authenticate(passcode))
            {
                Log.Info($"{_device.State.Name}: phone authenticated ({(_device.Session.IsControl ? "control" : "configuration")})");
                return;
            }
            Log.Warn($"{_device.State.Name}: wrong passcode, refused");
            _device.DropLink();
        }
    }
}
