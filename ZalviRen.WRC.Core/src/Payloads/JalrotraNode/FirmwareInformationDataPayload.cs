/*
 * Reads a node's eight-byte firmware information reply: two bytes of device type, then three bytes
 * of application version and three bytes of stack version. TryParse accepts a nine-byte frame led
 * by FirmareInformationData and strips that first byte.
 */
using System;
using System.Linq;

using ZalviRen.Utils.Bits;
using static ZalviRen.WRC.Core.Devices.DeviceCodes;
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class FirmwareInformationDataPayload : BasePayload
    {
        const int DataSize = 8;
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.FirmareInformationData;

        public FirmwareInformationDataPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraNode.FirmareInformationData, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out FirmwareInformationDataPayload payload)
        {
            payload = null;
            // Null input, another length or another first byte yields false with payload null.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)NodeCommand)
            {
                payload = new FirmwareInformationDataPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// The first two data bytes swap order before conversion, so {0x12, 0x34} becomes {0x34,
        /// 0x12}.
        /// </summary>
        public byte[] DeviceTypeBytes => Data.Take(2).Reverse().ToArray();
        public int DeviceTypeInt => this.DeviceTypeBytes.BytesToUInt16();
        /// <summary>
        /// Codes not defined in DeviceCode come back as DeviceCode.Unknown instead of as an
        /// undefined enum value.
        /// </summary>
        public DeviceCode DeviceType => Enum.IsDefined(typeof(DeviceCode), this.DeviceTypeInt) ? (DeviceCode)this.DeviceTypeInt : DeviceCode.Unknown;

        public int MajorFirmwareRevision => this.Data[2];
        public int MinorFirmwareRevision => this.Data[3];
        public int FirmwareBuildNumber => this.Data[4];
        /// <summary>
        /// Data bytes 2, 3 and 4 holding 1, 4 and 17 give "1.4.17".
        /// </summary>
        public string FirmwareVersion => $"{MajorFirmwareRevision}.{MinorFirmwareRevision}.{FirmwareBuildNumber}";

        public int StackMajorFirmwareRevision => this.Data[5];
        public int StackMinorFirmwareRevision => this.Data[6];
        public int StackFirmwareBuildNumber => this.Data[7];
        /// <summary>
        /// Same dotted format, taken from data bytes 5, 6 and 7.
        /// </summary>
        public string StackFirmwareVersion => $"{StackMajorFirmwareRevision}.{StackMinorFirmwareRevision}.{StackFirmwareBuildNumber}";
    }
}
