/*
 * Models a JalrotraMicrophone negative acknowledgement: the Nack command byte plus exactly one
 * data byte. TryParse strips the command byte from a raw frame before construction.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraMicrophone;

namespace ZalviRen.WRC.Core.Payloads.JalrotraMicrophone
{
    public class NackPayload : BasePayload
    {
        const int DataSize = 1;
        const VendorModelCommandEnums.JalrotraMicrophone Command = VendorModelCommandEnums.JalrotraMicrophone.Nack;

        public NackPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraMicrophone.Nack, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out NackPayload payload)
        {
            payload = null;
            // Only a two-byte frame that starts with Nack passes; null or any other input returns
            // false with payload null.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)Command)
            {
                payload = new NackPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// Reads the single data byte as the command that this Nack answers.
        /// </summary>
        public VendorModelCommandEnums.JalrotraMicrophone ResponseCommand => (VendorModelCommandEnums.JalrotraMicrophone)Data[0];
    }
}
