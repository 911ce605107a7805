using System;

namespace ZalviRen.nLight
{
    /// <summary>
    /// A firmware number as text: the 8-character branch (mode character, board, device type)
    /// followed by the version, a letter or a Z-number such as "Z-015".
    /// </summary>
    public class FirmwareProductNumber
    {
        private const int BranchLength = 8;
        private const int TypeOffset = 5;
        private const int TypeLength = 3;

        private readonly string _number;

        public FirmwareProductNumber(string number)
        {
            _number = number ?? string.Empty;
        }

        /// <summary>
        /// Empty when no branch was read (blank or zero bytes).
        /// </summary>
        public bool IsEmpty
        {
            get { return _number.Trim('\0', ' ').Length == 0; }
        }

        /// <summary>
        /// The mode character that starts the number.
        /// </summary>
        public char Mode
        {
            get { return IsEmpty ? '\0' : _number[0]; }
        }

        private string VersionString
        {
            get { return _number.Length > BranchLength ? _number.Substring(BranchLength) : string.Empty; }
        }

        /// <summary>
        /// The version, or null when the number has none.
        /// </summary>
        public NumericVersion Version
        {
            get { return VersionString.Length == 0 ? null : NumericVersion.Parse(VersionString); }
        }

        public string VersionOrQuestionMark
        {
            get { return VersionString.Length == 0 ? "?" : VersionString; }
        }

        /// <summary>
        /// Whether the 3-character device type of the branch is <paramref name="type"/>.
        /// </summary>
        public bool Is(string type)
        {
            return !IsEmpty && _number.Length >= TypeOffset + TypeLength
                   && string.Equals(_number.Substring(TypeOffset, TypeLength), type, StringComparison.Ordinal);
        }

        public override string ToString()
        {
            return _number;
        }
    }
}
