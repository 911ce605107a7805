/*
 * XModem packet and control signals, where each member's numeric value is the standard XModem byte
 * for that signal.
 */
namespace ZalviRen.Utils.XModem
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1008: Enums should have zero value")]
    public enum XModemPacketType
    {
        StartOfHeader = 0x01,
        EndOfTransmission = 0x04,
        ACK = 0x06,
        NAK = 0x15,
        CAN = 0x18,
        Request = 0x43 //'C'
    }
}
