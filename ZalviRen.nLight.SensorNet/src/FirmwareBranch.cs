#region Using Directives

using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;

#endregion

namespace ZalviRen.nLight.SensorNet
{
    /// <summary>
    /// A device may have more than one firmware/"binary" independently programmed to it.
    /// 
    /// Applications, bootloaders, and floaded air-stack images are all managed independently. 
    /// A branch combines the firmware mode, the board number and the device type.
    /// 
    /// A firmware branch is the first 8 bytes of a firmware number.
    /// </summary>
    public class FirmwareBranch
    {
        #region Properties

        /// <summary>
        /// Empty when either the board or the device type is missing; the mode is not checked, so a
        /// default-constructed branch is always empty.
        /// </summary>
        public bool IsEmpty { get { return Board == null || Type == (FirmwareDeviceType)null; } }

        /// <summary>
        /// Board number this firmware is appropriate for
        /// </summary>
        public readonly BoardNumber Board;

        /// <summary>
        /// The mode the firmware is for
        /// </summary>
        public readonly FirmwareMode Mode;

        /// <summary>
        /// The 3 or 4 byte code segment specified in the branch bytes
        /// </summary>
        public readonly FirmwareDeviceType Type;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor used by derived classes
        /// </summary>
        public FirmwareBranch()
        {
        }

        /// <summary>
        /// Construct with a mandatory mode
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="board"></param>
        /// <param name="type"></param>
        public FirmwareBranch(FirmwareMode mode, BoardNumber board, FirmwareDeviceType type)
        {
            Mode = mode;
            Board = board;
            Type = type;
        }

        #endregion

        #region Mode Helpers

        public bool IsAirBranch { get { return Mode == FirmwareMode.Air; } }
        public bool IsPrimaryImageBranch { get { return Mode.IsMainImage(); } }
        
        #endregion

        #region Identity Helpers

        /// <summary>
        /// Compares only the board, and only for a non-empty branch, so an empty branch never
        /// matches any board string.
        /// </summary>
        public bool Is(string board)
        {
            return !IsEmpty && Board == board;
        }

        public bool Is(string board, string type)
        {
            return !IsEmpty && Board == board && Type == type;
        }


        #endregion

        #region Parse

        /// <summary>
        /// Determine the mode character is a character for one of the app modes or air.
        /// </summary>
        /// <param name="modeChar"></param>
        /// <returns></returns>
        public static FirmwareMode ParseMode(char modeChar)
        {
            switch (modeChar)
            {
                case 'A':
                    return FirmwareMode.Air;
                case 'B':
                    return FirmwareMode.Bootloader;
                case 'L':
                    return FirmwareMode.Loader;
                case 'F':
                    return FirmwareMode.Application;
                default:
                    throw new ArgumentException(string.Format("Could not resolve mode character '{0}'", modeChar));
            }
        }

        /// <summary>
        /// Air branches carry a 4-character type at offset 4, others a 3-character type at offset
        /// 5; both end at offset 8, so the branch string must be at least 8 characters.
        /// </summary>
        private static FirmwareDeviceType ParseType(string branchStr, FirmwareMode mode)
        {
            // AIR types are 4 bytes, others are 3
            if (mode == FirmwareMode.Air) return new FirmwareDeviceType(branchStr.Substring(4, 4));
            return new FirmwareDeviceType(branchStr.Substring(5, 3));
        }
        /// <summary>
        /// Air branches have a 3-character board that gets a '*' prefix before parsing; other modes
        /// use the 4 characters after the mode character.
        /// </summary>
        private static BoardNumber ParseBoard(string branchStr, FirmwareMode mode)
        {
            // added '*' to NNN AIR format to make it parsable
            if (mode == FirmwareMode.Air) return BoardNumber.Parse("*" + branchStr.Substring(1, 3), mode);
            return BoardNumber.Parse(branchStr.Substring(1, 4), mode);
        }

        /// <summary>
        /// Board and type are always laid out by the mode character in the string, even when
        /// replaceMode overrides the mode stored on the result.
        /// </summary>
        public static FirmwareBranch Parse(string branchStr, FirmwareMode replaceMode = FirmwareMode.None)
        {
            var logicalMode = ParseMode(branchStr[0]);
            var mode = (replaceMode == FirmwareMode.None) ? logicalMode : replaceMode;
            var board = ParseBoard(branchStr, logicalMode);
            var type = ParseType(branchStr, logicalMode);
            return new FirmwareBranch(mode, board, type);
        }

        #endregion

        #region IByteConvertible

        public override string ToString()
        {
            var strBoard = Board.ToString();
            if (Mode == FirmwareMode.Air)
            {
                // The board text of an Air branch starts with '*', which has no place in the text
                // form, so it is dropped to match the layout Parse reads.
                strBoard = strBoard.Substring(1); // remove the '*' prepended to AIR branch
            }

            return Mode.ToCharacter() + strBoard + Type;
        }

        /// <summary>
        /// Byte layout: the mode byte at index 0, then the board bytes, then the type bytes. Any
        /// bytes the board and type do not fill stay zero.
        /// </summary>
        public byte[] ToBytes()
        {
            var modeByte = Mode.ToByte();
            var boardBytes = Board.ToBytes();
            var typeBytes = Type.ToBytes();
            var bytes = new byte[8]; // mode, board, and type, all byte-coded
            bytes[0] = modeByte;
            Array.Copy(boardBytes, 0, bytes, 1, boardBytes.Length);
            Array.Copy(typeBytes, 0, bytes, 1 + boardBytes.Length, typeBytes.Length);
            return bytes;
        }

        #endregion
    }
}
