/*
 * Parses a 5-byte device indication in which byte 0 is a DeviceAcks status. For MissedPacket or
 * MtuSize, bytes 1–4 carry an integer that is stored in RestartOffset or MtuSize. TryParse accepts
 * only 5-byte input whose status byte is a defined DeviceAcks value, and only then calls the
 * private constructor.
 */
using System;
using System.Linq;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class WrcJalrotraConfigDeviceResponse
    {
        private const int RequiredResponseSize = 5;

        /// <summary>
        /// Gets the action status of the device
        /// </summary>
        public DeviceAcks ActionStatus { get; private set; }

        /// <summary>
        /// Gets the offset expected by the device during the partial image
        /// transfer
        /// </summary>
        public int RestartOffset { get; private set; }

        public int MtuSize { get; private set; }

        private WrcJalrotraConfigDeviceResponse(byte[] rawData)
        {
            this.ActionStatus = (DeviceAcks)rawData[0];
            // int.MaxValue marks that no restart offset was sent.
            this.RestartOffset = int.MaxValue;
            this.MtuSize = 0;
            if (this.ActionStatus == DeviceAcks.MissedPacket)
            {
                // BitConverter uses the machine's byte order, so bytes 10 00 00 00 give 16 on a
                // little-endian host.
                this.RestartOffset = BitConverter.ToInt32(rawData.Skip(1).Take(4).ToArray(), 0);
            }
            else if (this.ActionStatus == DeviceAcks.MtuSize)
            {
                this.MtuSize = BitConverter.ToInt32(rawData.Skip(1).Take(4).ToArray(), 0);
            }
        }

        /// <summary>
        /// Builds a response from a status alone; MtuSize keeps its default of 0.
        /// </summary>
        public WrcJalrotraConfigDeviceResponse(DeviceAcks status)
        {
            this.ActionStatus = status;
            this.RestartOffset = int.MaxValue;
        }

        public static bool TryParse(byte[] rawData, out WrcJalrotraConfigDeviceResponse result)
        {
            bool successfulParse = false;
            result = null;
            // Any other length, such as 4 or 6 bytes, fails without parsing, while a null array
            // throws instead of returning false.
            if (rawData.Length == RequiredResponseSize)
            {
                DeviceAcks recievedStatusAck = (DeviceAcks)rawData[0];
                // Rejects status bytes that are not a declared DeviceAcks value.
                if (Enum.GetValues(typeof(DeviceAcks)).Cast<DeviceAcks>().Contains(recievedStatusAck))
                {
                    result = new WrcJalrotraConfigDeviceResponse(rawData);
                    successfulParse = true;
                }
            }
            return successfulParse;
        }
    }
}
