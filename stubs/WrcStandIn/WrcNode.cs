// Stand-in for a WRC (Bluetooth mesh) device: one node of the network the device keeps. Not the
// device's code.
namespace WrcStandIn
{
    /// <summary>
    /// A node the stand-in device knows in the network it started: the device itself, a phone
    /// that generated its configuration or control device on it, or a device the phone
    /// provisioned and added.
    /// </summary>
    public class WrcNode
    {
        public WrcNode(ushort address, byte[] uuid, byte[] deviceKey, bool isSmartphone, bool isControlOnly, int elements = 1)
        {
            Elements = elements;
            Address = address;
            Uuid = uuid;
            DeviceKey = deviceKey;
            IsSmartphone = isSmartphone;
            IsControlOnly = isControlOnly;
        }

        /// <summary>
        /// Gets the node's primary unicast address.
        /// </summary>
        public ushort Address { get; }

        public byte[] Uuid { get; }

        public byte[] DeviceKey { get; }

        public bool IsSmartphone { get; }

        /// <summary>
        /// Gets how many elements (consecutive addresses) the node has.
        /// </summary>
        public int Elements { get; }

        /// <summary>
        /// Gets whether the node is a phone's control device, which gets the control application
        /// key only.
        /// </summary>
        public bool IsControlOnly { get; }
    }
}
