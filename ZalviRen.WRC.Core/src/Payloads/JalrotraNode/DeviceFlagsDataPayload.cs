/*
 * Reads a node's two-byte device flags reply. The first data byte is a version number and the
 * second is a DeviceFlag bit set, and two boolean properties test bits of it.
 */
using System;
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

using enums = ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

using ZalviRen.Utils.Bits;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class DeviceFlagsDataPayload : BasePayload
    {
        const int DataSize = 2;
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.DeviceFlagsData;
        /// <summary>
        /// BitHelper decodes the hex text, and the result must be exactly two bytes.
        /// </summary>
        public DeviceFlagsDataPayload(string data)
            : this(BitHelper.HexToBytes(data))
        { }
        public DeviceFlagsDataPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraNode.DeviceFlagsData, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public int Version => this.Data[0];

        /// <summary>
        /// The second data byte is cast to DeviceFlag; HasFlag below tests single bits of it
        /// whatever the other bits are.
        /// </summary>
        private enums.DeviceFlag Flags => (enums.DeviceFlag)this.Data[1];

        public bool IgnoreSensorModels => Flags.HasFlag(enums.DeviceFlag.IgnoreSensorModels);

        public bool IsSensorWallMounted => Flags.HasFlag(enums.DeviceFlag.WallMounted);
    }
}
