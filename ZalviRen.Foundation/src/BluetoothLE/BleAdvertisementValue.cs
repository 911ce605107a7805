using System;
using System.Collections.Generic;
using ZalviRen.Utils.Bits;


namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// Bluetooth Advertisement Value Type/Length/Data
    /// </summary>
    public class BleAdvertisementValue
    {
        /// <summary>
        /// Gets or sets the advertisement data type.
        /// </summary>
        /// <value>The advertisement data type.</value>
        public AdvertisingDataType Type { get; set; }

        /// <summary>
        /// Gets or sets the advertisement data.
        /// </summary>
        /// <value>The advertisement data.</value>
        public byte[] Data { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ZalviRen.Foundation.BluetoothLE.BleAdvertisementValue"/> class.
        /// </summary>
        /// <param name="type">Advertising Data type .</param>
        /// <param name="data">Advertising Data.</param>
        public BleAdvertisementValue(AdvertisingDataType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        /// <summary>
        /// Parses the scan record.
        /// Based on Android Implementation - https://android.googlesource.com/platform/frameworks/base/+/3a9c3c6bd1e09d4e63237ebf3fa870bec9f2e276/core/java/android/bluetooth/le/ScanRecord.java#46
        /// </summary>
        /// <returns>The scan record.</returns>
        /// <param name="scanRecord">Scan record.</param>
        public static IEnumerable<BleAdvertisementValue> ParseScanRecord(byte[] scanRecord)
        {
            // Being an iterator, this check runs only when enumeration starts, not when the method
            // is called.
            if (scanRecord == null)
            {
                throw new ArgumentNullException(nameof(scanRecord));
            }

            var index = 0;
            while (index < scanRecord.Length)
            {
                // Each entry is a length byte, a type byte, then length-1 data bytes. For example,
                // 02 01 06 yields type 0x01 with data {0x06} and advances index by 3.
                var length = scanRecord[index];
                // A nonzero length needs at least the type byte to follow.
                if (length > 0 && (scanRecord.Length < index + 2))
                {
                    throw new FormatException($"Scan record is invalid: length = {scanRecord.Length} / {index}, {BitHelper.BytesToHex(scanRecord)}");
                }

                // Check for early termination
                if (length == 0)
                {
                    // A zero length ends the record, and any trailing bytes are ignored.
                    break;
                }

                index++;
                var type = scanRecord[index++];

                // Make sure type value is valid
                if (type == 0)
                {
                    throw new FormatException("AD type is zero");
                }

                var data = new byte[length - 1];
                try
                {
                    // If the length runs past the end of the record, BlockCopy throws, and this is
                    // reported as a FormatException.
                    Buffer.BlockCopy(scanRecord, index, data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    if (ex is ArgumentException || ex is ArgumentOutOfRangeException)
                    {
                        throw new FormatException($"Scan record is invalid: {ex}");
                    }
                }

                index += data.Length;

                yield return new BleAdvertisementValue((AdvertisingDataType)type, data);
            }
        }
    }
}
