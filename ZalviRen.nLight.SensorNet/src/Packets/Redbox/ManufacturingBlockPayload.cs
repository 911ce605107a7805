/*
 * Parses and builds a 28-byte manufacturing record. It starts with the header bytes 0xC7 0x0F,
 * followed by ASCII fields at fixed offsets. The private getters slice out the raw fields, and the
 * Get...String methods rebuild them into display forms: a 14-character assembly number, a
 * 10-character date code and a 5-character production code. FromValues takes those display forms,
 * strips the separators and packs the fields back into the raw layout, so its output round-trips
 * through the getters. IsValid checks that the rebuilt strings have the expected lengths and
 * content.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using ZalviRen.Utils.Text;

    public class ManufacturingBlockPayload : ImmutableBinaryChunk
    {
        /// <summary>
        /// Raw layout: assembly number 2-12, serial 13-17, date code 18-20, year 21-22, plant
        /// 23-25, revision 26, laser etcher 27. The ranges are contiguous and end at byte 27.
        /// </summary>
        private const int assemblyNumberOffset = 2;
        private const int assemblyNumberLength = 11;
        private const int serialNumberOffset = 13;
        private const int serialNumberLength = 5;
        private const int dateCodeOffset = 18;
        private const int dateCodeLength = 3;
        private const int productionAssemblyYearOffset = 21;
        private const int productionAssemblyYearLength = 2;
        private const int plantCodeOffset = 23;
        private const int plantCodeLength = 3;
        private const int assemblyRevisionOffset = 26;
        private const int assemblyRevisionLength = 1;
        private const int laserEtcherCodeOffset = 27;
        private const int laserEtcherLength = 1;

        public ManufacturingBlockPayload(byte[] payloadBytes)
            : base(payloadBytes, true)
        {
            // Here the length is checked before the header bytes, so a short array gets the length
            // message.
            const int expectedLength = 28;
            if (payloadBytes.Length != expectedLength)
            {
                throw new ArgumentException(string.Format("Payload must be {0} in length", expectedLength));
            }

            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("Payload must begin with command C7");
            }

            if (payloadBytes[1] != 0x0F)
            {
                throw new ArgumentException("Payload must include sub-command 0F");
            }
        }

        /// <summary>
        /// The segment and chunk constructors skip every check, so IsValid is the way to test such
        /// payloads.
        /// </summary>
        public ManufacturingBlockPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment, true)
        {
        }

        public ManufacturingBlockPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count, false)
        {
        }

        private string AssemblyNumber
        {
            get { return this.GetString(assemblyNumberOffset, assemblyNumberLength); }
        }

        private string SerialNumber
        {
            get { return this.GetString(serialNumberOffset, serialNumberLength); }
        }

        private string DateCode
        {
            get { return this.GetString(dateCodeOffset, dateCodeLength); }
        }

        private string ProductionAssemblyYear
        {
            get { return this.GetString(productionAssemblyYearOffset, productionAssemblyYearLength); }
        }

        private string PlantCode
        {
            get { return this.GetString(plantCodeOffset, plantCodeLength); }
        }

        private string AssemblyRevision
        {
            get { return this.GetString(assemblyRevisionOffset, assemblyRevisionLength); }
        }

        private string LaserEtcherCode
        {
            get { return this.GetString(laserEtcherCodeOffset, laserEtcherLength); }
        }

        public string GetAssemblyNumberString()
        {
            // The 11 raw characters split 3/5/3, and the revision character is appended without a
            // dash. For example, ABC12345678 with revision R gives ABC-12345-678R.
            var part1 = this.AssemblyNumber.Substring(0, 3);
            var part2 = this.AssemblyNumber.Substring(3, 5);
            var part3 = this.AssemblyNumber.Substring(8, 3);

            return string.Format("{0}-{1}-{2}{3}", part1, part2, part3, this.AssemblyRevision);
        }

        /// <summary>
        /// Examine the contents of a ManufacturingBlock and return whether or not it is considered a valid payload.
        /// </summary>
        /// <returns>True if payload is considered valid, false otherwise.</returns>
        public bool IsValid()
        {
            // Any exception, such as Substring on a field shorter than 11 characters, makes the
            // payload invalid rather than propagating.
            try
            {
                var assemblyNumberString = this.GetAssemblyNumberString();
                var dateCodeString = this.GetDateCodeString();
                var productionCodeString = this.GetProductionCodeString();

                // The expected lengths 14, 10 and 5 match exactly what FromValues requires of its
                // inputs.
                bool assemblyNumberStringIsValid = assemblyNumberString.IsCleanAscii() && assemblyNumberString.Length == 14;
                bool dateCodeStringIsValid = dateCodeString.IsCleanAscii() && dateCodeString.Length == 10;
                bool productionCodeStringIsValid = productionCodeString.IsCleanAscii() && productionCodeString.Length == 5;

                return assemblyNumberStringIsValid && dateCodeStringIsValid && productionCodeStringIsValid;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string GetDateCodeString()
        {
            // The display order differs from the byte order: date code, then year, then serial,
            // for 3+2+5 = 10 characters.
            return this.DateCode + this.ProductionAssemblyYear + this.SerialNumber;
        }

        public string GetProductionCodeString()
        {
            // The 3-character plant code and the 1-character etcher code are joined by one space,
            // giving 5 characters.
            return string.Format("{0} {1}", this.PlantCode, this.LaserEtcherCode);
        }

        public static ManufacturingBlockPayload FromValues(string assemblyNumber, string dateCode, string productionCode)
        {
            // Lengths are checked before the separators are removed, so the inputs must include
            // the dash and space characters.
            if (assemblyNumber.Length != 14)
            {
                throw new ArgumentOutOfRangeException("assemblyNumber", "must be 14 chars");
            }

            if (dateCode.Length != 10)
            {
                throw new ArgumentOutOfRangeException("dateCode", "must be 10 chars");
            }

            if (productionCode.Length != 5)
            {
                throw new ArgumentOutOfRangeException("productionCode", "must be 5 chars");
            }

            // After the dashes are removed, 14 characters with two dashes become 12: 11 for the
            // assembly number plus 1 for the revision.
            assemblyNumber = assemblyNumber.Replace("-", string.Empty);
            productionCode = productionCode.Replace(" ", string.Empty);

            var part1 = assemblyNumber.Substring(0, assemblyNumberLength);
            var revisionString = assemblyNumber.Substring(assemblyNumberLength, 1);

            // The date code is split as 3 + 2 + 5, the reverse of GetDateCodeString.
            var yearString = dateCode.Substring(0, 3);
            var assemblyYearString = dateCode.Substring(3, 2);
            var serialNumberString = dateCode.Substring(5, 5);

            // Once the space is removed, 4 characters remain: a 3-character plant code and a
            // 1-character etcher code.
            var plantCodeString = productionCode.Substring(0, 3);
            var laserEtcherString = productionCode.Substring(3, 1);

            // The pieces are concatenated in byte-offset order rather than display order,
            // 11+5+3+2+3+1+1 = 26 characters, filling bytes 2-27.
            var manufacturingDataAsciiString = part1 + serialNumberString + yearString + assemblyYearString + plantCodeString + revisionString + laserEtcherString;

            // create the full payload
            var payload = new byte[28];
            // The header is set first because the constructor rejects any other first two bytes.
            payload[0] = 0xC7;
            payload[1] = 0x0F;

            // get the number of UTF8 chars
            int utf8Count = manufacturingDataAsciiString.GetUtf8CharCount(assemblyRevisionOffset);

            // use the utf8 char count to only copy the number of bytes in the string which are ascii
            System.Text.Encoding.UTF8.GetBytes(manufacturingDataAsciiString, 0, utf8Count, payload, 2);

            return new ManufacturingBlockPayload(payload);
        }
    }
}
