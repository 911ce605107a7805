/*
 * Pairs a scanned BLE device with its dynamic advertisement data. Most properties read straight
 * through to ClsDynamicData on each access, so they show whatever that object holds at the time,
 * including after TryDecryptData. Rssi updates restamp LastUpdated and so reset Age.
 */
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Logging;
using System;
using System.Collections.Generic;
using ZalviRen.Redbox.Application.Interfaces;
using System.Linq;

namespace ZalviRen.Redbox.Application.Models
{
    public class ClsDevice : IBleDevice
    {
        private static readonly ILog Log = LogProvider.For<ClsDevice>();

        private int _rssi;

        public ScanResponseFormat ScanResponseFormatVersion { get; private set; }

        // MAC addresses and some BLE Id types will get blocked by Android's API, but we need
        //  a unique way to ID BLE devices. The .Net Id will do.
        public Guid Id { get; set; }

        public string CICode => DynamicData.CICode;

        public string VlcPrimaryId{ get => DynamicData.VlcPrimaryId; }

        public ClsDynamicData DynamicData { get; private set; }

        public string BleUuid => DynamicData.BleUuid;

        public DateTime LastUpdated { get; private set; }

        public TimeSpan Age => DateTime.UtcNow - LastUpdated;

        public List<ClsDynamicData.TestData> Tests => DynamicData.Tests;

        public int FirmwareMajor => DynamicData.FirmwareMajor;
        public int FirmwareMinor => DynamicData.FirmwareMinor;
        public string CRC => DynamicData.CRC;

        public bool IsEncrypted => DynamicData.IsEncrypted;

        public int Rssi
        {
            get { return _rssi; }
            set
            {
                _rssi = value;
                LastUpdated = DateTime.UtcNow;            
            }
        }

        public ClsDevice(BleDeviceBase device, ClsDynamicData zoneData, int rssi)
        {
            this.Id = device.Id;
            // Rssi is set before LastUpdated, so LastUpdated ends as the advertisement's timestamp
            // rather than the construction time.
            this.Rssi = rssi;
            this.ScanResponseFormatVersion = zoneData.FormatVersion;
            DynamicData = zoneData;
            LastUpdated = zoneData.LastUpdated;
        }

        /// <summary>
        /// Decryption is attempted only while the data is encrypted. The result re-reads
        /// IsEncrypted afterwards, so it is true when the data was already plain or the attempt
        /// cleared the flag, and false otherwise.
        /// </summary>
        public bool TryDecryptData(ClsStaticData staticData)
        {
            if (IsEncrypted)
            {
                DynamicData.TryDecryptData(staticData);
            }
            return !IsEncrypted;
        }

        /// <summary>
        /// Fields are joined with "; ". An encrypted device yields only "Encrypt: True". Otherwise
        /// CICode and UUID follow, then for each test a "Test n" entry with a zero-based index and
        /// five indented lines for number, type, result, hours since test and epoch.
        /// </summary>
        public override string ToString()
        {
            var dataFields = new List<string>();
            dataFields.Add($"Encrypt: {IsEncrypted}");
            if (!IsEncrypted)
            {
                dataFields.Add("CICode: " + CICode);
                dataFields.Add("UUID: " + BleUuid);
                foreach (var t in Tests.Select((value, index) => new { value, index }))
                {
                    dataFields.Add($"Test {t.index}");
                    var test = t.value;
                    dataFields.Add($"   #: {test.TestNumber}");
                    dataFields.Add($"   Type: {test.TestType}");
                    dataFields.Add($"   Result: {test.TestResult}");
                    dataFields.Add($"   HST: {test.HoursSinceTest}");
                    dataFields.Add($"   Epoch: {test.TestEpoch}");
                }
            }

            return String.Join("; ", dataFields);
        }
    }

}
