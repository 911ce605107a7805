using ZalviRen.BluetoothLE.Zone.ScanResponse.Enums;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Static portion of a CLS scan response. Instances come only from Parse or from a subclass,
    /// and the serial id is always "00000000".
    /// </summary>
    public class ClsStaticData : AccessPointZoneData
    {
        #region -- CONSTANTS

        /// <summary>
        /// Length of Static data for the largest possible CLS message.
        /// This does not include any BLE specific data.
        /// </summary>
        private const int DataLength = 22;

        /// <summary>
        /// BleUuid data length in bytes
        /// </summary>
        protected const int BleUUIDLength = 8;

        #endregion

        #region -- public properties

        /// <summary>
        /// CICode contained in CLS Static data
        /// </summary>
        public string CICode { get; protected set; }

        /// <summary>
        /// VlcPrimaryId contained in CLS Static data
        /// </summary>
        public string VlcPrimaryId { get; protected set; }

        /// <summary>
        /// BleUuid contained in CLS Static data
        /// </summary>
        public string BleUuid { get; protected set; }

        /// <summary>
        /// Firmware major version contained in CLS Static data
        /// </summary>
        public int FirmwareMajor { get; protected set; }

        /// <summary>
        /// Firmware minor version contained in CLS Static data
        /// </summary>
        public int FirmwareMinor { get; protected set; }

        #endregion

        #region -- constructors

        /// <summary>
        /// Instantiate a CLS static scan response object
        /// </summary>
        private ClsStaticData(string ciCode, string vlcPrimaryId, string bleUuid, int major, int minor) :
            base(DateTime.UtcNow, "00000000", ScanResponseFormat.ClsStatic)
        {
            //Instantiating common data fields.
            this.CICode = ciCode;
            this.VlcPrimaryId = vlcPrimaryId;
            this.BleUuid = bleUuid;
            this.FirmwareMajor = major;
            this.FirmwareMinor = minor;
        }
        /// <summary>
        /// Chains with empty strings and zero versions so a subclass starts from known values and
        /// then fills the protected setters itself.
        /// </summary>
        protected ClsStaticData() : this(string.Empty, string.Empty, string.Empty, 0, 0)
        {

        }
        #endregion

        #region -- public methods

        /// <summary>
        /// This method is used to parse incoming bytes to instantiate a ClsStaticData object with
        /// provided data.
        /// </summary>
        /// <param name="data">Incoming bytes containing the CLS static data.</param>
        /// <returns>class containing CLS message static data</returns>
        /// <exception cref="ArgumentException"></exception>
        public static ClsStaticData Parse(byte[] data)
        {
            // Only a minimum length is enforced; bytes past index 21 are ignored.
            if (data.Length >= DataLength)
            {
                // The two-byte marker is checked before the header type, so a foreign device gets
                // the recognition error rather than the header error.
                if (BitHelper.BytesToHex(data, 0, 2) != "BEB1")
                    throw new ArgumentException("Device was not recognized as an Jalrotra CLS device");

                if (data[2] != (byte)ClsAdvertisementType.Static)
                    throw new ArgumentException("CLS Static scan response has an invalid header type");

                // Layout: 0–1 marker, 2 type, 3–8 ASCII CICode, 9–11 VlcPrimaryId, 12–19 BleUuid,
                // 20 major, 21 minor. Both ids are reversed before hex conversion, so wire bytes
                // 01 02 03 give "030201".
                return new ClsStaticData(
                    Encoding.ASCII.GetString(data, 3, 6),
                    BitHelper.BytesToHex(data.Skip(9).Take(3).Reverse().ToArray()),
                    BitHelper.BytesToHex(data.Skip(12).Take(BleUUIDLength).Reverse().ToArray()),
                    (int)data[20],
                    (int)data[21]);
            }
            else
            {
                throw new ArgumentException("CLS Static scan response length is invalid");
            }
        }

        /// <summary>
        /// This method is used to look for the CLS Static scan response from the list of incoming data.
        /// </summary>
        /// <param name="scanResponse">List of incoming advertisement or scan response data.</param>
        /// <param name="result">Returns ClsStaticData if the incoming list has Static data else null.</param>
        /// <returns></returns>
        public static bool TryParse(List<BleAdvertisementValue> scanResponse, out ClsStaticData result)
        {
            var bRes = false;

            result = null;

            try
            {
                // Only the first non-null manufacturer-specific entry is tried. A null list throws
                // inside the try and yields false.
                var staticData = scanResponse.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.ManufacturerSpecificData);
                if (staticData != null)
                {
                    // Any Parse exception is swallowed, leaving result null and returning false.
                    result = Parse(staticData.Data);
                    bRes = true;
                }

            }
            catch (Exception) { }

            return bRes;
        }

        #endregion
    }
}
