// Stand-in for a WRC (Bluetooth mesh) device: everything the device keeps. Not the device's code.
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core;
using ZalviRen.WRC.Core.Helpers;
using ZalviRen.WRC.Core.Ids;

namespace WrcStandIn
{
    /// <summary>
    /// The stand-in device's state, in one place: identity, firmware versions, passcodes, the
    /// network it is in (keys, addresses, site), the node database of a network it started, its
    /// model settings and its modes. The services read and change it, and the advertisement is
    /// computed from it.
    /// </summary>
    public class WrcDeviceState
    {
        /// <summary>
        /// The factory passcode for configuration and control, four bytes little-endian as the
        /// program writes passcodes.
        /// </summary>
        public static readonly byte[] FactoryPasscode = BitConverter.GetBytes(647896);

        public const ushort VendorId = 0x0346;

        /// <summary>
        /// The unicast address the device takes in a network it starts.
        /// </summary>
        public const ushort ConfiguratorAddress = 0x0001;

        /// <summary>
        /// The device has one element: a dimming switch (generic on/off and level clients) with
        /// the vendor node, configurator and light control models.
        /// </summary>
        public const int ElementCount = 1;

        public static readonly ModelId[] SigModels =
            { ModelId.ConfigurationServer, ModelId.HealthServer, ModelId.GenericOnOffClient, ModelId.GenericLevelClient };

        public static readonly ModelId[] VendorModels = { ModelId.JalrotraNode, ModelId.JalrotraConfigurator, ModelId.JalrotraLC };

        /// <summary>
        /// Largest passcode value the device takes.
        /// </summary>
        private const uint MaxPasscodeValue = 999999;

        private const int KeySize = 16;

        public WrcDeviceState(Guid id, string name, ushort deviceType, byte[] appVersion, byte[] stackVersion)
        {
            Id = id;
            Name = name;
            DeviceType = deviceType;
            AppVersion = appVersion;
            StackVersion = stackVersion;
            Uuid = id.ToByteArray();
            RestoreManufacturingDefaults();
        }

        /// <summary>
        /// Gets the peripheral id a scan reports.
        /// </summary>
        public Guid Id { get; }

        public string Name { get; }

        public ushort DeviceType { get; }

        /// <summary>
        /// Gets the 16-byte device UUID (the mesh device UUID).
        /// </summary>
        public byte[] Uuid { get; }

        /// <summary>
        /// Gets or sets the application firmware version: major, minor, build.
        /// </summary>
        public byte[] AppVersion { get; set; }

        /// <summary>
        /// Gets or sets the Bluetooth stack firmware version: major, minor, build.
        /// </summary>
        public byte[] StackVersion { get; set; }

        /// <summary>
        /// Gets the MTU the device reports for firmware transfers.
        /// </summary>
        public int Mtu { get; } = 247;

        public byte[] ConfigurationPasscode { get; private set; }

        public byte[] ControlPasscode { get; private set; }

        public byte[] NetworkKey { get; private set; }

        /// <summary>
        /// Gets or sets the configuration (index 0) and control (index 1) application keys.
        /// </summary>
        public byte[] ConfigApplicationKey { get; set; }

        public byte[] ControlApplicationKey { get; set; }

        public byte[] IvIndex { get; private set; }

        /// <summary>
        /// Gets the device's own device key, shared with whoever provisioned it.
        /// </summary>
        public byte[] DeviceKey { get; private set; }

        /// <summary>
        /// Gets the device's primary unicast address: 0 while it is in no network.
        /// </summary>
        public ushort UnicastAddress { get; private set; }

        /// <summary>
        /// Gets or sets the site id of the network; a network's site id is the last two bytes of
        /// its network id.
        /// </summary>
        public ushort SiteId { get; set; }

        /// <summary>
        /// Gets or sets the site label, up to ten bytes of UTF-8.
        /// </summary>
        public string SiteLabel { get; set; }

        public bool NetworkStarted => NetworkKey != null;

        /// <summary>
        /// Gets the nodes of the network the device started and configures, the device itself
        /// first; empty on a device that was provisioned into a network.
        /// </summary>
        public List<WrcNode> Nodes { get; } = new List<WrcNode>();

        public bool IsConfigurator => Nodes.Count > 0;

        /// <summary>
        /// Gets or sets the next unicast address the configurator gives out.
        /// </summary>
        public ushort NextFreeAddress { get; set; }

        /// <summary>
        /// Gets or sets whether the network's configurator registered the device.
        /// </summary>
        public RegistrationConfirmedState Registration { get; set; }

        /// <summary>
        /// Gets or sets whether a device in a network also offers its configuration service.
        /// </summary>
        public JalrotraConfigGATTState ConfigGattMode { get; set; }

        /// <summary>
        /// Gets the address each of the device's client models publishes to, by element address
        /// and model.
        /// </summary>
        public Dictionary<(ushort Element, ModelId Model), ushort> Publications { get; } = new Dictionary<(ushort, ModelId), ushort>();

        /// <summary>
        /// Gets the value of each vendor model setting, by element address, model and the
        /// setting's get command, in the byte order of the setting's value converter.
        /// </summary>
        public Dictionary<(ushort Element, ModelId Model, byte Command), byte[]> Settings { get; } = new Dictionary<(ushort, ModelId, byte), byte[]>();

        /// <summary>
        /// Gets or sets whether the device waits to be provisioned over PB-GATT.
        /// </summary>
        public bool PbGattMode { get; set; }

        /// <summary>
        /// Gets or sets how many times the device has curtsied.
        /// </summary>
        public int Curtsies { get; set; }

        private int _sequenceNumber;

        /// <summary>
        /// Gets whether the configuration passcode is still the factory one.
        /// </summary>
        private bool HasFactoryPasscode => ConfigurationPasscode.SequenceEqual(FactoryPasscode);

        /// <summary>
        /// Gets whether the device advertises its configuration service: while it is in no
        /// network, while the network it started still has the factory configuration passcode,
        /// and while its configuration service is switched on in a network.
        /// </summary>
        public bool AdvertisesConfiguration => !NetworkStarted || (IsConfigurator && HasFactoryPasscode) || ConfigGattMode != JalrotraConfigGATTState.Inactive;

        /// <summary>
        /// Gets whether the device advertises as the network's mesh proxy: in a network, unless it
        /// started it and it has no passcode of its own yet.
        /// </summary>
        public bool AdvertisesProxy => NetworkStarted && !(IsConfigurator && HasFactoryPasscode);

        /// <summary>
        /// Gets whether the device offers the mesh provisioning service: in PB-GATT mode, and as
        /// any unprovisioned mesh device, while it is in no network.
        /// </summary>
        public bool AdvertisesProvisioning => PbGattMode || !NetworkStarted;

        /// <summary>
        /// Gets the advertised flags: configurable while it offers its configuration service, open
        /// to smartphone provisioning as a network's configurator, a password once a passcode is
        /// not the factory one.
        /// </summary>
        public WrcInfoFlags Flags
        {
            get
            {
                var flags = WrcInfoFlags.ShowDeviceType;
                if (AdvertisesConfiguration)
                {
                    flags |= WrcInfoFlags.ConfigMode;
                }
                if (IsConfigurator)
                {
                    flags |= WrcInfoFlags.SmartphoneProvisioningMode;
                }
                if (!HasFactoryPasscode || !ControlPasscode.SequenceEqual(FactoryPasscode))
                {
                    flags |= WrcInfoFlags.Password;
                }
                return flags;
            }
        }

        /// <summary>
        /// Starts a new network: new keys, with the device as its configurator and first node.
        /// </summary>
        public void StartNewNetwork()
        {
            JoinNetwork(SecurityProtocolHelper.GenerateSecureRandom(KeySize), new byte[4], ConfiguratorAddress, SecurityProtocolHelper.GenerateSecureRandom(KeySize));
            ConfigApplicationKey = SecurityProtocolHelper.GenerateSecureRandom(KeySize);
            ControlApplicationKey = SecurityProtocolHelper.GenerateSecureRandom(KeySize);
            Registration = RegistrationConfirmedState.Confirmed;
            Nodes.Add(new WrcNode(ConfiguratorAddress, Uuid, DeviceKey, false, false));
            NextFreeAddress = ConfiguratorAddress + 1;
        }

        /// <summary>
        /// Takes the network a provisioner gave the device: its key, IV index, the device's
        /// address and device key. Application keys come later, from the configuration client.
        /// </summary>
        public void JoinNetwork(byte[] networkKey, byte[] ivIndex, ushort address, byte[] deviceKey)
        {
            LeaveNetwork();
            NetworkKey = networkKey;
            IvIndex = ivIndex;
            UnicastAddress = address;
            DeviceKey = deviceKey;
            var networkId = new NetworkID(SecurityProtocolHelper.Mesh_K3(networkKey));
            SiteId = SiteIdentifier.FromNetworkId(networkId).ToBytes().BytesToUInt16();
        }

        /// <summary>
        /// Leaves any network, and forgets what the device kept for it; passcodes and firmware
        /// stay.
        /// </summary>
        public void LeaveNetwork()
        {
            NetworkKey = null;
            ConfigApplicationKey = null;
            ControlApplicationKey = null;
            IvIndex = null;
            DeviceKey = null;
            UnicastAddress = 0;
            SiteId = 0;
            SiteLabel = "";
            Nodes.Clear();
            Publications.Clear();
            Settings.Clear();
            Registration = RegistrationConfirmedState.NotConfirmed;
            ConfigGattMode = JalrotraConfigGATTState.Inactive;
            PbGattMode = false;
        }

        /// <summary>
        /// Leaves any network and takes the factory passcodes again; the firmware stays.
        /// </summary>
        public void RestoreManufacturingDefaults()
        {
            ConfigurationPasscode = FactoryPasscode.ToArray();
            ControlPasscode = FactoryPasscode.ToArray();
            LeaveNetwork();
        }

        /// <summary>
        /// Takes a new configuration or control passcode; false when it is not four bytes of a
        /// value up to 999999.
        /// </summary>
        public bool TrySetPasscode(byte[] passcode, bool control)
        {
            if (passcode.Length != 4 || BitConverter.ToUInt32(passcode, 0) > MaxPasscodeValue)
            {
                return false;
            }
            if (control)
            {
                ControlPasscode = passcode;
            }
            else
            {
                ConfigurationPasscode = passcode;
            }
            return true;
        }

        /// <summary>
        /// Adds a phone's configuration or control device to the network, at the next free address.
        /// </summary>
        public WrcNode AddSmartphone(bool controlOnly)
        {
            var node = new WrcNode(NextFreeAddress++, SecurityProtocolHelper.GenerateSecureRandom(KeySize), SecurityProtocolHelper.GenerateSecureRandom(KeySize), true, controlOnly);
            Nodes.Add(node);
            return node;
        }

        /// <summary>
        /// Takes the next sequence number for a network PDU the device sends.
        /// </summary>
        public int NextSequenceNumber()
        {
            _sequenceNumber = Math.Max(1, SecurityProtocolHelper.IncrementSequence(_sequenceNumber));
            return _sequenceNumber;
        }

        /// <summary>
        /// Whether a network PDU to this address is for the device: one of its elements, or the
        /// configurators' group address on the configurator.
        /// </summary>
        public bool IsAddressedBy(ushort address)
        {
            return NetworkStarted && ((address >= UnicastAddress && address < UnicastAddress + ElementCount)
                || (IsConfigurator && address == MeshNode.AddressValue(ZalviRen.WRC.Core.Addresses.GroupAddress.TheConfigurator)));
        }

        /// <summary>
        /// Composition data page 0: company, product (the device type), version, replay list
        /// size and features (relay and proxy), then each element with its location and its SIG
        /// and vendor model ids, all least significant byte first.
        /// </summary>
        public byte[] CompositionData()
        {
            var data = new List<byte>();
            data.AddRange(BitConverter.GetBytes(VendorId));
            data.AddRange(BitConverter.GetBytes(DeviceType));
            data.AddRange(new[] { AppVersion[1], AppVersion[0] });
            data.AddRange(BitConverter.GetBytes((ushort)32));
            data.AddRange(BitConverter.GetBytes((ushort)0x0003));
            data.AddRange(new byte[] { 0, 0, (byte)SigModels.Length, (byte)VendorModels.Length });
            foreach (var model in SigModels)
            {
                data.AddRange(BitConverter.GetBytes((ushort)model));
            }
            foreach (var model in VendorModels)
            {
                data.AddRange(BitConverter.GetBytes(VendorId));
                data.AddRange(BitConverter.GetBytes((ushort)((int)model & 0xFFFF)));
            }
            return data.ToArray();
        }

        /// <summary>
        /// The WRC info block the device advertises, in the layout WrcInfo reads: vendor(2)
        /// type(1) infoVer(1) devType(2) app(3) stack(3) site(2) device(2) flags(1), numbers
        /// little-endian.
        /// </summary>
        public byte[] WrcInfo()
        {
            var info = new List<byte>();
            info.AddRange(BitConverter.GetBytes(VendorId));
            info.Add(1);
            info.Add(0);
            info.AddRange(BitConverter.GetBytes(DeviceType));
            info.AddRange(AppVersion);
            info.AddRange(StackVersion);
            info.AddRange(BitConverter.GetBytes(SiteId));
            info.AddRange(BitConverter.GetBytes(UnicastAddress));
            info.Add((byte)Flags);
            return info.ToArray();
        }

        /// <summary>
        /// The firmware number the device reads out, as in a mesh firmware information message:
        /// the device type (least significant byte first), then the application and stack
        /// versions.
        /// </summary>
        public byte[] FirmwareInformation()
        {
            return BitConverter.GetBytes(DeviceType).Concat(AppVersion).Concat(StackVersion).ToArray();
        }
    }
}
