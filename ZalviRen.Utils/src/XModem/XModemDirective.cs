using System.Collections.Generic;

namespace ZalviRen.Utils.XModem
{
    /// <summary>
    /// What the sender does next: the packets to send now, and whether the transfer goes on.
    /// </summary>
    public class XModemDirective
    {
        public XModemDirective(XModemDirectiveType directiveType, IEnumerable<XModemPacket> packets = null)
        {
            DirectiveType = directiveType;
            Packets = packets ?? new XModemPacket[0];
        }

        public XModemDirectiveType DirectiveType { get; private set; }

        /// <summary>
        /// Packets to send, in order; empty when there is nothing to send.
        /// </summary>
        public IEnumerable<XModemPacket> Packets { get; private set; }
    }
}
