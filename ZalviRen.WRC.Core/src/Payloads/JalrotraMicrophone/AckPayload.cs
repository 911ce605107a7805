/*
 * Models a JalrotraMicrophone acknowledgement: one data byte after the Ack command byte. TryParse
 * strips the command byte from a raw frame and passes the rest to the constructor.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraMicrophone;

namespace ZalviRen.WRC.Core.Payloads.JalrotraMicrophone
{
    public class AckPayload : BasePayload
    {
        const int DataSize = 1;
        const VendorModelCommandEnums.JalrotraMicrophone Command = VendorModelCommandEnums.JalrotraMicrophone.Ack;

        public AckPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraMicrophone.Ack, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out AckPayload payload)
        {
            payload = null;
            // Only a two-byte frame that starts with Ack is accepted; null or any other input
            // returns false with payload null.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)Command)
            {
                payload = new AckPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// The one data byte names the acknowledged command; the base class reverses Data, which
        /// leaves a single byte unchanged.
        /// </summary>
        public VendorModelCommandEnums.JalrotraMicrophone ResponseCommand => (VendorModelCommandEnums.JalrotraMicrophone)Data[0];
    }
}
