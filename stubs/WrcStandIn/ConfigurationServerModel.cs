// Stand-in for a WRC (Bluetooth mesh) device: its configuration server model (messages under the
// device key), as 004's BleMeshProxyClient uses it. Not the device's code.
using System;
using System.Linq;
using ZalviRen.Utils.Logging;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Payloads.ConfigurationServer;

namespace WrcStandIn
{
    /// <summary>
    /// The configuration server: application keys (index 0 the configuration key, 1 the control
    /// key), composition data page 0, the publish address of the switch's client models, and node
    /// reset, after which the device leaves the network and takes its factory passcodes.
    /// </summary>
    public class ConfigurationServerModel
    {
        private static readonly ILog Log = LogProvider.For<ConfigurationServerModel>();

        /// <summary>
        /// The models whose publication the device keeps: its switch's clients.
        /// </summary>
        private static readonly ModelId[] PublishingModels = { ModelId.GenericOnOffClient, ModelId.GenericLevelClient };

        private readonly WrcStandInDevice _device;

        public ConfigurationServerModel(WrcStandInDevice device)
        {
            _device = device;
        }

        private WrcDeviceState State => _device.State;

        public AccessPdu Answer(ReceivedMessage message)
        {
            if (message.IsApplicationKey)
            {
                return null;
            }
            if (message.Is(Opcode.ConfigAppKeyAdd))
            {
                return AddAppKey(message.Parameters.Take(3).ToArray(), message.Parameters.Skip(3).ToArray());
            }
            if (message.Is(Opcode.ConfigCompositionDataGet))
            {
                return new MeshMessage(new CompositionDataPayload(new byte[] { 0 }.Concat(State.CompositionData()).ToArray()));
            }
            if (message.Is(Opcode.ConfigModelPublicationGet))
            {
                return Publication(message.Parameters, message.Parameters.Skip(2).ToArray(), null);
            }
            if (message.Is(Opcode.ConfigConfigModelPublicationSet))
            {
                return Publication(message.Parameters, message.Parameters.Skip(9).ToArray(), BitConverter.ToUInt16(message.Parameters, 2));
            }
            if (message.Is(Opcode.ConfigNodeReset))
            {
                Log.Info($"{State.Name}: node reset");
                _device.ResetLater();
                return new MeshMessage(new NodeResetStatusPayload(new byte[0]));
            }
            return null;
        }

        /// <summary>
        /// The three index bytes pack the network key index (low 12 bits) and the application key
        /// index (high 12 bits), least significant byte first.
        /// </summary>
        private AccessPdu AddAppKey(byte[] indexes, byte[] key)
        {
            var appKeyIndex = (indexes[1] >> 4) | (indexes[2] << 4);
            if (key.Length != 16 || appKeyIndex > 1)
            {
                return new ConfigAppKeyStatusPdu(ProfileStatusCode.InvalidAppKeyIndex, indexes);
            }
            if (appKeyIndex == 0)
            {
                State.ConfigApplicationKey = key;
            }
            else
            {
                State.ControlApplicationKey = key;
            }
            Log.Info($"{State.Name}: application key {appKeyIndex} added");
            return new ConfigAppKeyStatusPdu(ProfileStatusCode.Success, indexes);
        }

        /// <summary>
        /// Reads or sets (when a publish address is given) the publish address of an element's
        /// model, and answers with the publication status: status, element, publish address,
        /// application key index, TTL, period, retransmission and the model id, least significant
        /// byte first. A model id is two bytes (SIG) or four (vendor).
        /// </summary>
        private AccessPdu Publication(byte[] parameters, byte[] modelBytes, ushort? publishAddress)
        {
            var element = BitConverter.ToUInt16(parameters, 0);
            var model = (ModelId)(modelBytes.Length == 2 ? BitConverter.ToUInt16(modelBytes, 0) : (int)BitConverter.ToUInt32(modelBytes, 0));
            var status = ProfileStatusCode.Success;
            if (element != State.UnicastAddress)
            {
                status = ProfileStatusCode.InvalidAddress;
            }
            else if (!PublishingModels.Contains(model))
            {
                status = ProfileStatusCode.InvalidModel;
            }
            else if (publishAddress.HasValue)
            {
                State.Publications[(element, model)] = publishAddress.Value;
                Log.Info($"{State.Name}: {model} publishes to {publishAddress:x4}");
            }

            State.Publications.TryGetValue((element, model), out var address);
            var data = new[] { (byte)status }
                .Concat(BitConverter.GetBytes(element))
                .Concat(BitConverter.GetBytes(address))
                .Concat(new byte[] { 0x01, 0x00, 0x03, 0x00, 0x00 })
                .Concat(modelBytes).ToArray();
            return new MeshMessage(new ModelPublicationStatusPayload(data));
        }
    }
}
