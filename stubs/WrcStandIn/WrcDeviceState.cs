// Stand-in for a WRC (Bluetooth mesh) device: everything the device keeps. Not the device's code.
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.WRC.Core.Helpers;

namespace WrcStandIn
{
    /// <summary>
    /// The stand-in device's state, in one place: identity, firmware versions, passcodes, the
    /// network it started (keys, site id, nodes) and its modes. The services read and change it,
    /// and the advertisement is computed from it.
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

        public byte[] ConfigApplicationKey { get; private set; }

        public byte[] ControlApplicationKey { get; private set; }

        public byte[] IvIndex { get; private set; }

        public ushort SiteId { get; private set; }

        public bool NetworkStarted => NetworkKey != null;

        /// <summary>
        /// Gets the nodes of the network the device started, the device itself first.
        /// </summary>
        public List<WrcNode> Nodes { get; } = new List<WrcNode>();

        /// <summary>
        /// Gets or sets whether the device waits to be provisioned over PB-GATT.
        /// </summary>
        public bool PbGattMode { get; set; }

        /// <summary>
        /// Gets or sets how many times the device has curtsied.
        /// </summary>
        public int Curtsies { get; set; }

        /// <summary>
        /// Gets the device's own unicast address: 0 until it starts a network.
        /// </summary>
        public ushort UnicastAddress => NetworkStarted ? ConfiguratorAddress : (ushort)0;

        /// <summary>
        /// Gets whether the device advertises its configuration service: while it is in no network,
        /// or in one that still has the factory configuration passcode. Otherwise it advertises as
        /// the network's mesh proxy.
        /// </summary>
        public bool OpenToConfiguration => !NetworkStarted || ConfigurationPasscode.SequenceEqual(FactoryPasscode);

        /// <summary>
        /// Gets the advertised flags: configurable while open to configuration, open to smartphone
        /// provisioning once it started a network, a password once a passcode is not the factory
        /// one.
        /// </summary>
        public WrcInfoFlags Flags
        {
            get
            {
                var flags = WrcInfoFlags.ShowDeviceType;
                if (OpenToConfiguration)
                {
                    flags |= WrcInfoFlags.ConfigMode;
                }
                if (NetworkStarted)
                {
                    flags |= WrcInfoFlags.SmartphoneProvisioningMode;
                }
                if (!ConfigurationPasscode.SequenceEqual(FactoryPasscode) || !ControlPasscode.SequenceEqual(FactoryPasscode))
                {
                    flags |= WrcInfoFlags.Password;
                }
                return flags;
            }
        }

        /// <summary>
        /// Starts a new network: new keys and site id, with the device as its configurator.
        /// </summary>
        public void StartNewNetwork()
        {
            NetworkKey = SecurityProtocolHelper.GenerateSecureRandom(KeySize);
            ConfigApplicationKey = SecurityProtocolHelper.GenerateSecureRandom(KeySize);
            ControlApplicationKey = SecurityProtocolHelper.GenerateSecureRandom(KeySize);
            IvIndex = new byte[4];
            SiteId = BitConverter.ToUInt16(SecurityProtocolHelper.GenerateSecureRandom(2), 0);
            Nodes.Clear();
            Nodes.Add(new WrcNode(ConfiguratorAddress, Uuid, SecurityProtocolHelper.GenerateSecureRandom(KeySize), false, false));
            PbGattMode = false;
        }

        /// <summary>
        /// Leaves any network and takes the factory passcodes again; the firmware stays.
        /// </summary>
        public void RestoreManufacturingDefaults()
        {
            ConfigurationPasscode = FactoryPasscode.ToArray();
            ControlPasscode = FactoryPasscode.ToArray();
            NetworkKey = null;
            ConfigApplicationKey = null;
            ControlApplicationKey = null;
            IvIndex = null;
            SiteId = 0;
            Nodes.Clear();
            PbGattMode = false;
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
            var address = (ushort)(Nodes.Max(n => n.Address) + 1);
            var node = new WrcNode(address, SecurityProtocolHelper.GenerateSecureRandom(KeySize), SecurityProtocolHelper.GenerateSecureRandom(KeySize), true, controlOnly);
            Nodes.Add(node);
            return node;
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
        /// The firmware number the device reads out: the device type (big-endian), then the
        /// application and stack versions, as in a mesh firmware information message.
        /// </summary>
        public byte[] FirmwareInformation()
        {
            return new[] { (byte)(DeviceType >> 8), (byte)DeviceType }.Concat(AppVersion).Concat(StackVersion).ToArray();
        }
    }
}
