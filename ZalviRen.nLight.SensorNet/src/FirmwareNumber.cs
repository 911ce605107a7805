using System;

namespace ZalviRen.nLight.SensorNet
{
    /// <summary>
    /// A FirmwareNumber identifies a firmware image by the branch it was compiled from and
    /// the version it was labeled with.
    /// 
    /// Its byte representation is 9 bytes: the 8-byte branch followed by a single version byte.
    /// </summary>
    public class FirmwareNumber
    {
        /// <summary>
        /// Marks a version that follows the branch directly, for example "...Z-015";
        /// SplitBranchAndVersion keeps the token as part of the version string.
        /// </summary>
        public const string ZNumberVersionToken = "Z-";
        /// <summary>
        /// Separates the branch from a fully numeric version, for example "..._015"; the separator
        /// itself is dropped from the version string.
        /// </summary>
        public const string FullyNumericVersionSep = "_";

        /// <summary>
        /// The branch of source control a firmware image was compiled from
        /// </summary>
        public readonly FirmwareBranch Branch;

        /// <summary>
        /// The version a firmware image was branched and labeled with
        /// </summary>
        public readonly NumericVersion Version;

        /// <summary>
        /// A number representing what the version field is to the user
        /// </summary>
        public string VersionOrQuestionMark { get { return Version != null ? Version.ToString() : "?"; } }

        public FirmwareNumber(FirmwareBranch branch, NumericVersion version)
        {
            Branch = branch;
            Version = version;
        }

        /// <summary>
        /// Tries to parse a firmware number.
        /// </summary>
        /// <returns><c>true</c>, if parse was successful, <c>false</c> otherwise.</returns>
        /// <param name="val">Value.</param>
        /// <param name="number">Number.</param>
        public static bool TryParse(string val, out FirmwareNumber number, FirmwareMode replaceMode = FirmwareMode.None)
        {
            number = null;
            
            // Only an ArgumentException means failure; any other exception thrown while parsing
            // still reaches the caller.
            try
            {
                number = Parse(val, replaceMode);
            }
            catch (ArgumentException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parse a standard firmware number into a <see cref="FirmwareNumber"/>
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown when a required data component is absent or invalid</exception>
        /// <exception cref="System.ArgumentException">Thrown if val ends with 0000</exception>
        /// <returns>a <see cref="FirmwareNumber"/> that represents all of the applicable hardware and software sections of the firmware image</returns>
        /// <param name="val">a string conforming to the nLight firmware standard, at least 9 characters</param>
        /// <param name="replaceMode"></param>
        public static FirmwareNumber Parse(string val, FirmwareMode replaceMode = FirmwareMode.None)
        {
            if (string.IsNullOrEmpty(val))
            {
                throw new ArgumentException("cannot be null or empty", "val");
            }

            if (val.Length < 9)
            {
                throw new ArgumentException("must be at least 9 characters", "val");
            }

            // A trailing "0000" is rejected only when neither version marker is present, so a
            // value such as "..._0000" can still reach version parsing.
            if (val.IndexOf(FirmwareNumber.ZNumberVersionToken) < 0 && val.IndexOf(FirmwareNumber.FullyNumericVersionSep) < 0 && val.EndsWith("0000"))
            {
                throw new ArgumentException("cannot end with 0000, invalid by definition", "val");
            }

            var tuple = SplitBranchAndVersion(val);

            var branchStr = tuple.Item1;
            var versionStr = tuple.Item2;

            var branch = FirmwareBranch.Parse(branchStr, replaceMode);

            // handle numbers that have no version
            if (versionStr.Length == 0 || versionStr == '@'.ToString())
            {
                return new FirmwareNumber(branch, null);
            }

            var version = NumericVersion.Parse(versionStr);
            
            return new FirmwareNumber(branch, version);
        }

        /// <summary>
        /// Splits a non-empty, non-null string into a branch and version
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static Tuple<string, string> SplitBranchAndVersion(string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                throw new ArgumentException("cannot be null or empty", "val");
            }

            // With no marker, the branch is every character except the last and the version is
            // that last character; for example "F1234ABCD" splits into "F1234ABC" and "D".
            var branchEnd = val.Length - 1;
            var versionStart = val.Length - 1;

            var v = val.IndexOf(FirmwareNumber.ZNumberVersionToken, StringComparison.OrdinalIgnoreCase);
            // A match at index 0 is ignored, because a branch cannot be empty.
            if (v > 0)
            {
                branchEnd = v;
                versionStart = v;
            }

            var p = val.IndexOf(FirmwareNumber.FullyNumericVersionSep, StringComparison.OrdinalIgnoreCase);
            // When both markers appear, the "_" split is used because it is checked last.
            if (p > 0)
            {
                branchEnd = p;
                versionStart = p + 1; // jump passed the separator "_015"
            }

            return new Tuple<string, string>(val.Substring(0, branchEnd), val.Substring(versionStart));
        }


        public byte[] ToBytes()
        {
            var bodyBytes = Branch.ToBytes();
            // 64 stands for "no version", matching the '@' that ToString writes.
            var suffixByte = Version == null ? (byte)64 : Version.GetTruncatedByteFormat();

            var bytes = new byte[9];

            Array.Copy(bodyBytes, bytes, bodyBytes.Length);
            bytes[8] = suffixByte;

            return bytes;
        }

        public override string ToString()
        {
            var numericVersion = Version != null ? Version.ToString() : '@'.ToString();
            // The "_" separator is written only for a fully numeric version, so the text parses
            // back through the same split.
            var fullyNumericSep = NumericVersion.IsFullyNumericFormat(numericVersion)
                ? FirmwareNumber.FullyNumericVersionSep
                : string.Empty;

            return Branch.ToString() + fullyNumericSep + numericVersion;
        }

        public FirmwareNumber CombineWithVersion(NumericVersion version)
        {
            return new FirmwareNumber(Branch, version);
        }
    }
}
