using ZalviRen.BluetoothLE.Zone.ScanResponse.Enums;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class ClsDynamicData : ClsStaticData
    {
        #region -- CONSTANTS

        /// <summary>
        /// Minimum Dynamic data length to be a valid CLS message after converting to bytes.
        /// This does not include any BLE specific data.
        /// </summary>
        private const int MinimumDataLength = 10;

        /// <summary>
        /// Length of Dynamic data for the largest possible CLS message V1.
        /// This does not include any BLE specific data.
        /// </summary>
        private const int DataLength = 13;

        /// <summary>
        /// Test data length for CLS message V1
        /// </summary>
        private const int TestDataLength = 8;

        /// <summary>
        /// Test data length for CLS message V2
        /// </summary>
        private const int TestDataLengthV2 = 6;

        /// <summary>
        /// Seed for encrypting data
        /// </summary>
        private const byte Seed = 0xA5;

        /// <summary>
        /// CrcPoly for computing CRC.
        /// </summary>
        private const UInt16 CrcPoly = 0x1021;

        #endregion

        #region -- public properties 

        /// <summary>
        /// Type of data for incoming advertisement.
        /// </summary>
        public ClsAdvertisementType AdvertisementType { get; private set; }

        /// <summary>
        /// Encrypted part of the Dynamic Data, use this when data is Encrypted
        /// </summary>
        public Byte[] EncryptedData { get; private set; }

        /// <summary>
        /// CRC received in Dynamic Data
        /// </summary>
        public string CRC { get; private set; }

        /// <summary>
        /// This class represents a single test result contained in the CLS Dynamic message.
        /// </summary>
        public class TestData
        {
            /// <summary>
            /// Type of the test.
            /// </summary>
            public readonly ClsTestType TestType;

            /// <summary>
            /// Result of the test.
            /// </summary>
            public readonly ClsTestResult TestResult;

            /// <summary>
            /// Test number.
            /// </summary>
            public readonly int TestNumber;

            /// <summary>
            /// Hours elapsed since the test.
            /// </summary>
            public readonly int HoursSinceTest;

            /// <summary>
            /// Unix time in seconds at which the test was performed.
            /// </summary>
            public readonly long TestEpoch;

            /// <summary>
            /// Instantiate a CLS dynamic test result
            /// </summary>
            /// <param name="testType"></param>
            /// <param name="testResult"></param>
            /// <param name="testNumber">Test number</param>
            /// <param name="hslt"></param>
            public TestData(ClsTestType testType, ClsTestResult testResult, int testNumber, int hslt)
            {
                TestType = testType;
                TestResult = testResult;
                TestNumber = testNumber;
                HoursSinceTest = hslt;
                TestEpoch = DateTimeOffset.Now.ToUnixTimeSeconds() - HoursSinceTest * 3_600L; /* 3600 = number of seconds in an hour. */
            }

            /// <summary>
            /// Instantiate a CLS dynamic test result without a test number
            /// </summary>
            /// <param name="testType"></param>
            /// <param name="testResult"></param>
            /// <param name="hslt"></param>
            public TestData(ClsTestType testType, ClsTestResult testResult, int hslt) : this(testType, testResult, 0, hslt)
            {
            }

            /// <summary>
            /// A test result is valid when the hours since the test are below 44,000.
            /// </summary>
            public bool IsValid
            {
                get { return this.HoursSinceTest < 44_000; }
            }
        }

        /// <summary>
        /// Contains Dynamic data from CLS message
        /// </summary>
        public List<TestData> Tests { get; } = new List<TestData>();

        /// <summary>
        /// Indicates whether the data is Encrypted or not
        /// </summary>
        public bool IsEncrypted { get; private set; } = true;

        #endregion

        #region -- constructors

        /// <summary>
        /// Instantiates ClsDynamicData using incoming data
        /// </summary>
        /// <param name="data"></param>
        private ClsDynamicData(byte[] data)
        {
            this.AdvertisementType = (ClsAdvertisementType)data[0];
            this.EncryptedData = data.Skip(1).ToArray();
            this.FormatVersion = ScanResponseFormat.ClsDynamic;
        }

        #endregion

        #region -- public methods

        /// <summary>
        /// This method is used to parse incoming bytes to instantiate a ClsDynamicData object with
        /// provided data.
        /// </summary>
        /// <param name="data">Incoming bytes containing the Dynamic data.</param>
        /// <returns>class containing CLS message Dynamic data</returns>
        /// <exception cref="ArgumentException"></exception>
        public static ClsDynamicData Parse(byte[] data)
        {
            // Confirm that the length of data is 10 bytes at minimum corresponding to the size of CLS dynamic bytes
            if (data.Length >= MinimumDataLength)
            {
                if (BitHelper.BytesToHex(data, 0, 2) != "BEB1")
                    throw new ArgumentException("Device was not recognized as an Jalrotra CLS device");
            }
            else
            {
                throw new ArgumentException("CLS Dynamic scan response length is invalid");
            }

            var advert = data[2];
            var allowed = new List<byte>() { (byte)ClsAdvertisementType.Dynamic, (byte)ClsAdvertisementType.DynamicV2 };

            if (!allowed.Contains(advert))
                throw new ArgumentException("CLS Dynamic scan response has an invalid header type");

            if (advert == (byte)ClsAdvertisementType.Dynamic)
            {
                if (data.Length < DataLength)
                    throw new ArgumentException("CLS Dynamic v1 scan response length is invalid");
            }

            return new ClsDynamicData(data.Skip(2).ToArray());
        }

        /// <summary>
        /// This method is used to look for the CLS Dynamic scan response from the list of incoming data.
        /// </summary>
        /// <param name="scanResponse">List of incoming advertisement or scan response data</param>
        /// <param name="result">Returns ClsDynamicData if the incoming list has Dynamic data else null.</param>
        /// <returns></returns>
        public static bool TryParse(List<BleAdvertisementValue> scanResponse, out ClsDynamicData result)
        {
            var bRes = false;

            result = null;

            try
            {
                var dynamicData = scanResponse.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.ManufacturerSpecificData);

                if (dynamicData != null)
                {
                    result = Parse(dynamicData.Data);
                    bRes = true;
                }

            }
            catch (Exception) { }

            return bRes;
        }

        /// <summary>
        /// This method is used to decrypt the dynamic data
        /// </summary>
        /// <param name="staticData"></param>
        /// <returns></returns>
        public bool TryDecryptData(ClsStaticData staticData)
        {
            if (this.IsEncrypted)
            {
                this.CICode = staticData.CICode;
                this.VlcPrimaryId = staticData.VlcPrimaryId;
                this.BleUuid = staticData.BleUuid;
                this.FirmwareMajor = staticData.FirmwareMajor;
                this.FirmwareMinor = staticData.FirmwareMinor;

                var data = ClsDynamicData.DecryptData(this.EncryptedData, BitHelper.HexToBytes(BleUuid).Reverse().ToArray());

                if (data != null)
                {
                    if (AdvertisementType == ClsAdvertisementType.Dynamic)
                    {
                        Tests.Clear();
                        Tests.Add(new TestData(
                            (ClsTestType)data[0],
                            (ClsTestResult)data[1],
                            (int)BitHelper.BytesToUInt16(data.Skip(2).Take(2).Reverse().ToArray()),
                            (int)Math.Min(BitHelper.BytesToUInt32(data.Skip(4).Take(4).Reverse().ToArray()), (uint)int.MaxValue)
                        ));
                        CRC = (BitHelper.BytesToHex(data.Skip(8).Take(2).Reverse().ToArray()));
                        var crcDynamic = ClsDynamicData.GetDataCRC(data.Take(8).ToArray());
                        IsEncrypted = CRC != crcDynamic;
                    }
                    else if (AdvertisementType == ClsAdvertisementType.DynamicV2)
                    {
                        Tests.Clear();
                        var counter = data[0];
                        var ts = counter * TestDataLengthV2; //Total Test bytes
                        var crcOffset = ts + 1; //Offset of first CRC Byte in payload
                        var crcOffsetEnd = crcOffset + 2; // Offset of Second CRC Byte in payload

                        if (data.Length >= crcOffsetEnd) // If we're long enough we have data to parse
                        {

                            for (int i = 0; i < counter; i++)
                            {
                                var testStartOffset = 1 + i * TestDataLengthV2; //Offset in data for test counter
                                Tests.Add(new TestData(
                                    (ClsTestType)data[testStartOffset],
                                    (ClsTestResult)data[testStartOffset + 1],
                                    (int)Math.Min(BitHelper.BytesToUInt32(data.Skip(testStartOffset + 2).Take(4).Reverse().ToArray()), (uint)int.MaxValue)
                                ));
                            }

                            CRC = (BitHelper.BytesToHex(data.Skip(crcOffset).Take(2).Reverse().ToArray()));
                            var crcDynamic = ClsDynamicData.GetDataCRC(data.Take(ts + 1).ToArray());
                            IsEncrypted = CRC != crcDynamic;
                        }
                    }

                }
            }

            return !this.IsEncrypted;
        }

        /// <summary>
        /// This method is used to decrypt the dynamic data
        /// </summary>
        /// <param name="data">dynamic data</param>
        /// <param name="bleUUID">8 bytes of BLE UUID</param>
        /// <returns></returns>
        static public byte[] DecryptData(byte[] data, byte[] bleUUID, byte seed = Seed)
        {
            byte[] decrypt = null;

            if (data != null && data.Length != 0 && bleUUID != null && bleUUID.Length == 8)
            {
                decrypt = new byte[data.Length];

                for (int index = 0; index < data.Length; index++)
                {
                    decrypt[index] = (byte)(data[index] ^ bleUUID[index % 8] ^ seed);
                }
            }

            return decrypt;
        }

        /// <summary>
        /// This methos is used to generate a CRC
        /// </summary>
        /// <param name="bytes">value bytes for CRC</param>
        /// <returns></returns>
        static public string GetDataCRC(byte[] bytes)
        {
            UInt16 crc = 0;

            foreach (byte b in bytes)
            {
                var temp = b;
                for (int i = 0; i < 8; i++)
                {
                    var bit = ((crc >> 15) ^ (temp >> 7));
                    crc = (UInt16)(crc << 1);
                    crc = (UInt16)(crc & 0xffff);
                    if (bit > 0)
                    {
                        crc = (UInt16)(crc ^ CrcPoly);
                        crc = (UInt16)(crc & 0xffff);
                    }

                    temp = (byte)(temp << 1);
                    temp = (byte)(temp & 0xff);
                }
            }

            return (BitHelper.BytesToHex(BitHelper.UInt16ToBytes(crc)));
        }

        #endregion
    }
}
