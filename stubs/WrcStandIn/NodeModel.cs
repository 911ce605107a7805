// Stand-in for a WRC (Bluetooth mesh) device: its vendor node and light control models (messages
// under an application key), as 004's BleMeshProxyClient uses them. Not the device's code.
using System;
using System.Linq;
using System.Text;
using ZalviRen.Utils.Logging;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Payloads.JalrotraNode;
using LightControl = ZalviRen.WRC.Core.Payloads.JalrotraLC;
using NodeCommand = ZalviRen.WRC.Core.VendorModelCommandEnums.JalrotraNode;

namespace WrcStandIn
{
    /// <summary>
    /// The vendor node model: registration confirmation, curtsy, site label and site id, the
    /// configuration passcode (pin code), the configuration service's GATT mode, firmware
    /// information and device flags. And the vendor light control model's settings (trims,
    /// levels, modes), each kept by its get command: a set is acknowledged, a get answers the
    /// setting's data.
    /// </summary>
    public class NodeModel
    {
        private static readonly ILog Log = LogProvider.For<NodeModel>();

        private const int SiteLabelSize = 10;

        /// <summary>
        /// Device flags data: version 1, no flags (not wall mounted, sensor models not ignored).
        /// </summary>
        private static readonly byte[] DeviceFlags = { 1, 0 };

        private readonly WrcStandInDevice _device;

        public NodeModel(WrcStandInDevice device)
        {
            _device = device;
        }

        private WrcDeviceState State => _device.State;

        public AccessPdu Answer(ReceivedMessage message)
        {
            if (!message.IsApplicationKey || message.Parameters.Length == 0)
            {
                return null;
            }
            if (message.Is(Opcode.JalrotraLC))
            {
                return LightControlSetting(message);
            }
            if (!message.Is(Opcode.JalrotraNode))
            {
                return null;
            }

            var command = (NodeCommand)message.Parameters[0];
            var data = message.Parameters.Skip(1).ToArray();
            switch (command)
            {
                case NodeCommand.RegistrationConfirmationGet:
                    return new JalrotraNodePdu(new RegistrationConfirmationDataPayload(new[] { (byte)State.Registration }));
                case NodeCommand.RegistrationConfirmationSet:
                    State.Registration = (RegistrationConfirmedState)data[0];
                    Log.Info($"{State.Name}: registration {State.Registration}");
                    return Ack(command);
                case NodeCommand.Curtsy:
                    State.Curtsies++;
                    Log.Info($"{State.Name}: curtsy ({State.Curtsies})");
                    return Ack(command);
                case NodeCommand.SiteLabelGet:
                    var label = new byte[SiteLabelSize];
                    Encoding.UTF8.GetBytes(State.SiteLabel).Take(SiteLabelSize).ToArray().CopyTo(label, 0);
                    return new JalrotraNodePdu(new SiteLabelDataPayload(label));
                case NodeCommand.SiteLabelSet:
                    State.SiteLabel = new SiteLabelDataPayload(data).Label;
                    Log.Info($"{State.Name}: site label \"{State.SiteLabel}\"");
                    return Ack(command);
                case NodeCommand.SiteIdentifierGet:
                    return new JalrotraNodePdu(new SiteIdentifierDataPayload(BitConverter.GetBytes(State.SiteId)));
                case NodeCommand.SiteIdentifierSet:
                    State.SiteId = BitConverter.ToUInt16(data, 0);
                    _device.Advertise();
                    return Ack(command);
                case NodeCommand.PincodeGet:
                    return new JalrotraNodePdu(new ConfigPincodeDataPayload(State.ConfigurationPasscode));
                case NodeCommand.PincodeSet:
                    if (!State.TrySetPasscode(data, false))
                    {
                        return new JalrotraNodePdu(new NackPayload(new[] { (byte)command }));
                    }
                    Log.Info($"{State.Name}: new configuration passcode");
                    _device.Advertise();
                    return Ack(command);
                case NodeCommand.JalrotraConfigGATTModeGet:
                    return new JalrotraNodePdu(new JalrotraConfigGATTModeDataPayload(new[] { (byte)State.ConfigGattMode }));
                case NodeCommand.JalrotraConfigGATTModeSet:
                    State.ConfigGattMode = (JalrotraConfigGATTState)data[0];
                    Log.Info($"{State.Name}: configuration service {State.ConfigGattMode}");
                    _device.AdvertiseLater();
                    return Ack(command);
                case NodeCommand.FirmwareInformationGet:
                    return new JalrotraNodePdu(new FirmwareInformationDataPayload(State.FirmwareInformation()));
                case NodeCommand.DeviceFlagsGet:
                    return new JalrotraNodePdu(new DeviceFlagsDataPayload(DeviceFlags));
                default:
                    return null;
            }
        }

        private static AccessPdu Ack(NodeCommand command)
        {
            return new JalrotraNodePdu(new AckPayload(new[] { (byte)command }));
        }

        /// <summary>
        /// Light control commands come in threes after Nack and Ack: get, set and data. A setting
        /// is kept per element by its get command, in the order its converter gives (the wire
        /// carries it reversed).
        /// </summary>
        private AccessPdu LightControlSetting(ReceivedMessage message)
        {
            var payload = new LightControl.BasePayload(message.Parameters);
            var command = (int)payload.Command;
            var step = (command - (int)VendorModelCommandEnums.JalrotraLC.ManualDimmingAdjustmentsGet) % 3;
            if (command < (int)VendorModelCommandEnums.JalrotraLC.ManualDimmingAdjustmentsGet || step == 2)
            {
                return null;
            }

            var setting = (message.Destination, ModelId.JalrotraLC, (byte)(command - step));
            if (step == 1)
            {
                State.Settings[setting] = payload.Data;
                Log.Info($"{State.Name}: {payload.Command}");
                return new MeshMessage(Opcode.JalrotraLC, new LightControl.AckPayload(new[] { (byte)command }).GetBytes());
            }
            var value = State.Settings.TryGetValue(setting, out var stored) ? stored : new byte[1];
            var answer = new LightControl.BasePayload((VendorModelCommandEnums.JalrotraLC)(command + 2), value.Reverse().ToArray());
            return new MeshMessage(Opcode.JalrotraLC, answer.GetBytes());
        }
    }
}
