using System;
using System.Text;

namespace ZalviRen.nLight.SensorNet
{
    /// <summary>
    /// The board segment of a firmware branch: 4 characters, or for nLight AIR 3 characters held
    /// as "*NNN". Equality with a string is decided by the text.
    /// </summary>
    public class BoardNumber
    {
        private const char AirPrefix = '*';

        public readonly string BoardString;

        private BoardNumber(string boardString)
        {
            BoardString = boardString;
        }

        public static BoardNumber Parse(string boardString, FirmwareMode mode)
        {
            if (boardString == null)
            {
                throw new ArgumentNullException("boardString");
            }

            var isAirFormat = boardString.Length == 4 && boardString[0] == AirPrefix;
            if (boardString.Length != 4 || (mode == FirmwareMode.Air) != isAirFormat)
            {
                throw new ArgumentException("Board must be 4 characters, or '*' and 3 characters for nLight AIR", "boardString");
            }

            return new BoardNumber(boardString);
        }

        /// <summary>
        /// The ASCII bytes of the board as a branch holds them (3 for AIR, 4 otherwise).
        /// </summary>
        public byte[] ToBytes()
        {
            return Encoding.UTF8.GetBytes(BoardString.TrimStart(AirPrefix));
        }

        public override string ToString()
        {
            return BoardString;
        }

        public override bool Equals(object obj)
        {
            var other = obj as BoardNumber;
            return other != null && other.BoardString == BoardString;
        }

        public override int GetHashCode()
        {
            return BoardString.GetHashCode();
        }

        public static bool operator ==(BoardNumber board, string boardString)
        {
            if (ReferenceEquals(board, null)) return boardString == null;
            return board.BoardString == boardString;
        }

        public static bool operator !=(BoardNumber board, string boardString)
        {
            return !(board == boardString);
        }
    }
}
