// Stand-in for a WRC (Bluetooth mesh) device: the vendor configurator model of a device that
// started its network, as 004's BleMeshProxyClient uses it. Not the device's code.
using System;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Logging;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Models.Mesh;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums;
using ConfiguratorCommand = ZalviRen.WRC.Core.VendorModelCommandEnums.JalrotraConfigurator;
using NodePayloads = ZalviRen.WRC.Core.Payloads.JalrotraNode;

namespace WrcStandIn
{
    /// <summary>
    /// The configurator keeps the network's node database: its summary (node count and CRC), the
    /// nodes by index, adding a node (which it then confirms to the node) and deleting one, blocks
    /// of free unicast addresses, the control passcode, and deprovisioning the network, which
    /// resets every node and then itself.
    /// </summary>
    public class ConfiguratorModel
    {
        private static readonly ILog Log = LogProvider.For<ConfiguratorModel>();

        private const int UuidSize = 16;
        private const int KeySize = 16;

        private readonly WrcStandInDevice _device;

        public ConfiguratorModel(WrcStandInDevice device)
        {
            _device = device;
        }

        private WrcDeviceState State => _device.State;

        public AccessPdu Answer(ReceivedMessage message)
        {
            if (!message.IsApplicationKey || !State.IsConfigurator || !message.Is(Opcode.JalrotraConfigurator) || message.Parameters.Length == 0)
            {
                return null;
            }

            var command = (ConfiguratorCommand)message.Parameters[0];
            var data = message.Parameters.Skip(1).ToArray();
            switch (command)
            {
                case ConfiguratorCommand.NetworkSummaryGet:
                    var crc = BitConverter.GetBytes(State.Nodes.SelectMany(NodeData).ToArray().CalcCrc32());
                    return new JalrotraConfiguratorPdu(new NetworkSummaryDataPayload(new[] { (byte)State.Nodes.Count, (byte)0 }.Concat(crc).Concat(new byte[4]).ToArray()));
                case ConfiguratorCommand.NodeGetByIndex:
                    return data[0] < State.Nodes.Count
                        ? new JalrotraConfiguratorPdu(new NodeDataPayload(new[] { data[0] }.Concat(NodeData(State.Nodes[data[0]])).ToArray()))
                        : Nack(command);
                case ConfiguratorCommand.NodeAdd:
                    return AddNode(data, message);
                case ConfiguratorCommand.NodeDelete:
                    var removed = State.Nodes.RemoveAll(n => !n.IsSmartphone && n.Uuid.SequenceEqual(data.Take(UuidSize)) && n.Address != State.UnicastAddress);
                    Log.Info($"{State.Name}: {removed} node(s) deleted");
                    return removed > 0 ? Ack(command) : Nack(command);
                case ConfiguratorCommand.GetAddressBlock:
                    var start = State.NextFreeAddress;
                    State.NextFreeAddress += data[0];
                    Log.Info($"{State.Name}: address block {start:x4} + {data[0]}");
                    return new JalrotraConfiguratorPdu(new GetAddressBlockDataPayload(BitConverter.GetBytes(start).Concat(new[] { data[0] }).ToArray()));
                case ConfiguratorCommand.ControlPincodeDataGet:
                    return new JalrotraConfiguratorPdu(new ControlPincodeDataPayload(State.ControlPasscode));
                case ConfiguratorCommand.ControlPincodeDataSet:
                    return State.TrySetPasscode(data, true) ? Ack(command) : Nack(command);
                case ConfiguratorCommand.DeprovisionNetwork:
                    Deprovision();
                    return Ack(command);
                default:
                    return null;
            }
        }

        private static AccessPdu Ack(ConfiguratorCommand command)
        {
            return new JalrotraConfiguratorPdu(new AckPayload(new[] { (byte)command }));
        }

        private static AccessPdu Nack(ConfiguratorCommand command)
        {
            return new JalrotraConfiguratorPdu(new NackPayload(new[] { (byte)command }));
        }

        /// <summary>
        /// A node's record: UUID, address (least significant byte first), device key, element
        /// count and flags.
        /// </summary>
        private static byte[] NodeData(WrcNode node)
        {
            return node.Uuid.Concat(BitConverter.GetBytes(node.Address)).Concat(node.DeviceKey)
                .Concat(new[] { (byte)node.Elements, (byte)(node.IsSmartphone ? NodeAddFlag.IsSmartphone : NodeAddFlag.None) }).ToArray();
        }

        /// <summary>
        /// Adds (or replaces, by UUID) the node, keeps its addresses out of the free ones, and
        /// tells the node it is registered, along the mesh.
        /// </summary>
        private AccessPdu AddNode(byte[] data, ReceivedMessage message)
        {
            var uuid = data.Take(UuidSize).ToArray();
            var address = BitConverter.ToUInt16(data, UuidSize);
            var deviceKey = data.Skip(UuidSize + 2).Take(KeySize).ToArray();
            var elements = data[UuidSize + 2 + KeySize];
            var flags = (NodeAddFlag)data[UuidSize + 3 + KeySize];
            State.Nodes.RemoveAll(n => n.Uuid.SequenceEqual(uuid));
            State.Nodes.Add(new WrcNode(address, uuid, deviceKey, flags.HasFlag(NodeAddFlag.IsSmartphone), false, elements));
            State.NextFreeAddress = (ushort)Math.Max(State.NextFreeAddress, address + elements);
            Log.Info($"{State.Name}: node {address:x4} added");

            var confirmation = new JalrotraNodePdu(new NodePayloads.RegistrationConfirmationSetPayload(RegistrationConfirmedState.Confirmed));
            _device.Node.Send(address, confirmation, message.Key, true);
            return Ack(ConfiguratorCommand.NodeAdd);
        }

        /// <summary>
        /// Resets every other device of the network with its device key, then itself.
        /// </summary>
        private void Deprovision()
        {
            foreach (var node in State.Nodes.Where(n => !n.IsSmartphone && n.Address != State.UnicastAddress))
            {
                _device.Node.Send(node.Address, new ConfigNodeResetPdu(), node.DeviceKey, false);
            }
            Log.Info($"{State.Name}: network deprovisioned");
            _device.ResetLater();
        }
    }
}
