/*
 * Selects byte order: least significant byte first, or most significant byte first.
 */
namespace ZalviRen.Utils.Bits
{
    public enum Endianness
    {
        LittleEndian,
        BigEndian
    }
}
