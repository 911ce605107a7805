using System;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Utils.XModem
{
    /// <summary>
    /// Sender side of an XMODEM transfer of one file. The receiver starts it with 'C' (blocks
    /// carry a CRC-16) or NAK (blocks carry the 8-bit sum); each ACK moves on to the next block,
    /// each NAK or missing answer (a null packet) sends the last packet again. After the last
    /// block comes EOT, and its ACK completes the transfer. CAN from the receiver cancels it.
    /// </summary>
    public class XModemCoordinator
    {
        private static readonly ILog Log = LogProvider.For<XModemCoordinator>();

        /// <summary>
        /// Sends of the same packet allowed before the transfer is given up.
        /// </summary>
        public const int MaxRetries = 10;

        private readonly IFile _file;
        private bool _started;
        private bool _useCrc;
        private bool _endOfTransmissionSent;
        private byte _blockNumber;
        private int _offset;
        private int _acknowledgedBytes;
        private int _retries;
        private XModemPacket _current;

        public XModemCoordinator(IFile file)
        {
            _file = file ?? throw new ArgumentNullException(nameof(file));
        }

        /// <summary>
        /// File bytes the receiver has not acknowledged yet.
        /// </summary>
        public int BytesRemaining
        {
            get { return _file.Length - _acknowledgedBytes; }
        }

        /// <summary>
        /// Acknowledged share of the file, 0 to 100.
        /// </summary>
        public double PercentComplete
        {
            get { return _file.Length == 0 ? (_endOfTransmissionSent ? 100.0 : 0.0) : 100.0 * _acknowledgedBytes / _file.Length; }
        }

        /// <summary>
        /// Takes the receiver's packet (null when none came in time) and says what to send next.
        /// </summary>
        public XModemDirective ProcessPacket(XModemPacket packet)
        {
            try
            {
                if (packet == null)
                {
                    // Before the receiver has asked for the first block there is nothing to resend.
                    return _current == null ? new XModemDirective(XModemDirectiveType.DoNothing) : Resend();
                }

                switch (packet.Type)
                {
                    case XModemPacketType.CAN:
                        return new XModemDirective(XModemDirectiveType.ReceiverCancelled);

                    case XModemPacketType.Request:
                    case XModemPacketType.NAK:
                        if (!_started)
                        {
                            _started = true;
                            _useCrc = packet.Type == XModemPacketType.Request;
                            _blockNumber = 1;
                            return SendNext();
                        }
                        return Resend();

                    case XModemPacketType.ACK:
                        if (!_started)
                        {
                            return new XModemDirective(XModemDirectiveType.DoNothing);
                        }
                        if (_endOfTransmissionSent)
                        {
                            return new XModemDirective(XModemDirectiveType.Finished);
                        }
                        _acknowledgedBytes = Math.Min(_offset + XModemPacket.BlockSize, _file.Length);
                        _offset += XModemPacket.BlockSize;
                        _blockNumber++;
                        return SendNext();

                    default:
                        return new XModemDirective(XModemDirectiveType.DoNothing);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "XMODEM transfer failed");
                return new XModemDirective(XModemDirectiveType.Abort);
            }
        }

        private XModemDirective SendNext()
        {
            _retries = 0;
            if (_offset >= _file.Length)
            {
                _current = new XModemPacket(XModemPacketType.EndOfTransmission);
                _endOfTransmissionSent = true;
            }
            else
            {
                var length = Math.Min(XModemPacket.BlockSize, _file.Length - _offset);
                _current = new XModemPacket(_blockNumber, _file.GetBytes(_offset, length), _useCrc);
            }
            return new XModemDirective(XModemDirectiveType.Continue, new[] { _current });
        }

        private XModemDirective Resend()
        {
            _retries++;
            if (_retries >= MaxRetries)
            {
                Log.Error($"XMODEM gave up after {MaxRetries} sends of {_current.Type}");
                return new XModemDirective(XModemDirectiveType.Abort);
            }
            return new XModemDirective(XModemDirectiveType.Continue, new[] { _current });
        }
    }
}
