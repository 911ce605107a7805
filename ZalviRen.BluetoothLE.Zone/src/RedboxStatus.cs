using System;
using System.Text;
using ZalviRen.Utils.Bits;

namespace ZalviRen.BluetoothLE.Zone
{
    /// <summary>
    /// Redbox Status.
    /// </summary>
    /// <seealso cref="ZalviRen.BluetoothLE.Zone.IBtStatusCharacteristic" />
    public class RedboxStatus : IBtStatusCharacteristic
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RedboxStatus"/> class.
        /// </summary>
        public RedboxStatus()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RedboxStatus"/> class.
        /// </summary>
        /// <param name="checksumPassed">if set to <c>true</c> [checksum passed].</param>
        /// <param name="checksum">The checksum.</param>
        public RedboxStatus(bool checksumPassed, int checksum)
        {
            // Only the checksum fields are set here. GroupSize, PositiveCheckIns and
            // NegativeCheckIns stay 0, and State keeps the enum's zero value.
            ChecksumPassed = checksumPassed;
            Checksum = checksum;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RedboxStatus"/> class with the check-ins of a group deploy.
        /// </summary>
        public RedboxStatus(bool checksumPassed, int checksum, byte groupSize, byte positiveCheckIns, byte negativeCheckIns, RedboxFirmwareStatusState state)
            : this(checksumPassed, checksum)
        {
            // The chained constructor has already set ChecksumPassed and Checksum before these
            // group fields are assigned.
            GroupSize = groupSize;
            PositiveCheckIns = positiveCheckIns;
            NegativeCheckIns = negativeCheckIns;
            State = state;
        }

        /// <summary>
        /// Gets the size of the group.
        /// </summary>
        /// <value>
        /// The size of the group.
        /// </value>
        public byte GroupSize { get; private set; }

        /// <summary>
        /// Gets the positive check ins.
        /// </summary>
        /// <value>
        /// The positive check ins.
        /// </value>
        public byte PositiveCheckIns { get; private set; }

        /// <summary>
        /// Gets the negative check ins.
        /// </summary>
        /// <value>
        /// The negative check ins.
        /// </value>
        public byte NegativeCheckIns { get; private set; }

        /// <summary>
        /// Gets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public RedboxFirmwareStatusState State { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is deploy pending.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is deploy pending; otherwise, <c>false</c>.
        /// </value>
        public bool IsDeployPending
        {
            // True only for these two states. Any other value gives false, including an undefined
            // one cast from the raw byte in Parse.
            get { return State == RedboxFirmwareStatusState.NormalDeployPending || State == RedboxFirmwareStatusState.TimeoutDeployPending; }
        }

        /// <summary>
        /// Gets a value indicating whether checksum passed.
        /// </summary>
        /// <value>
        /// <c>true</c> if checksum passed; otherwise, <c>false</c>.
        /// </value>
        public bool ChecksumPassed { get; private set; }

        /// <summary>
        /// Gets the checksum.
        /// </summary>
        /// <value>
        /// The checksum.
        /// </value>
        public int Checksum { get; private set; }

        /// <summary>
        /// Gets the checksum as hex.
        /// </summary>
        /// <value>
        /// The checksum as hex.
        /// </value>
        public string ChecksumAsHex
        {
            get
            {
                // Only the low 16 bits are shown, and anything above 0xFFFF is dropped. For
                // example, 0x1A2B gives the bytes 0x1A then 0x2B: high byte first, the same order
                // Parse reads them in.
                var lowByte = Checksum & 0xff;
                var highByte = (Checksum & 0xff00) >> 8;
                return BitHelper.BytesToHex(new[] { (byte)highByte, (byte)lowByte });
            }
        }

        /// <summary>
        /// Parses the specified raw data.
        /// </summary>
        /// <param name="rawData">The raw data.</param>
        public void Parse(byte[] rawData)
        {
            // Only a frame of exactly 20 bytes is accepted. Both checks run before any property is
            // written, so a rejected frame leaves the previous values in place.
            if (rawData == null || rawData.Length != 20)
            {
                throw new ArgumentException("Status characteristic must be 20 bytes");
            }

            // Byte 7 may be 0, 1 or 0xFF. 0xFF passes this check but still reads as false, because
            // only 1 sets ChecksumPassed.
            var checksumPassed = rawData[7];
            if (checksumPassed > 1 && checksumPassed != 0xff)
            {
                throw new ArgumentException("Checksum byte could not be interpreted as a bool");
            }

            // Big-endian: byte 8 = 0x12 and byte 9 = 0x34 give 0x1234. The result is always in the
            // range 0 to 65535.
            var checksum = (rawData[8] << 8 | rawData[9]);

            ChecksumPassed = checksumPassed == 1;
            Checksum = checksum;
            GroupSize = rawData[10];
            PositiveCheckIns = rawData[11];
            NegativeCheckIns = rawData[12];
            // The cast does not check that the byte is a defined RedboxFirmwareStatusState value.
            State = (RedboxFirmwareStatusState)rawData[13];
        }

        /// <summary>
        /// Determines whether the checksum [accepted checksum] in the structure matches some given checksum.
        /// </summary>
        /// <param name="checksum">The checksum.</param>
        /// <returns>
        /// <c>true</c> if [accepted checksum] [the specified checksum]; otherwise, <c>false</c>.
        /// </returns>
        public bool AcceptedChecksum(int checksum)
        {
            // Both conditions must hold. A failed checksum never matches, even when the numbers
            // are equal.
            return ChecksumPassed && Checksum == checksum;
        }

        /// <summary>
        /// Serializes this instance to a string.
        /// </summary>
        /// <returns>
        /// String serialization of this instance.
        /// </returns>
        public override string ToString()
        {
            var result = new StringBuilder("Status: {");

            result.AppendFormat("Checksum passed: {0}, ", ChecksumPassed);
            result.AppendFormat("Checksum: {0}, ", ChecksumAsHex);
            result.AppendFormat("Positive check-ins: {0}, ", PositiveCheckIns);
            result.AppendFormat("Negative check-ins: {0}, ", NegativeCheckIns);
            result.AppendFormat("State: {0}", State);
            result.Append("}");

            return result.ToString();
        }

        /// <summary>
        /// Serializes this instance to a string that is identical in structure to what would be received from a Redbox radio.
        /// </summary>
        /// <returns>Serialization of a status characteristic.</returns>
        public byte[] ToBytesForMocksOnly()
        {
            // Same 20-byte layout that Parse reads: offsets 7 to 13 hold the fields and every
            // other byte is 0. Parse on this output restores every field. The one exception is a
            // Checksum above 0xFFFF, which keeps only its low 16 bits.
            return new byte[] {
                0,
                0,
                0,
                0,
                0,
                0,
                0,
                (byte)(ChecksumPassed ? 1 : 0), // (int8 T)ChecksumPassedIndex
                (byte)((Checksum & 0xff00) >> 8), // (int16 BT)ChecksumIndex
                (byte)(Checksum & 0xff), // (int16 BT)ChecksumIndex
                GroupSize, // (int8 T)GroupSizeIndex
                PositiveCheckIns, // (int8 T)PositiveCheckInsIndex
                NegativeCheckIns, // (int8 T)NegativeCheckInsIndex
                (byte)State, // (int8 T)FirmwareStatusIndex
                0,
                0,
                0,
                0,
                0,
                0
            };
        }
    }
}
