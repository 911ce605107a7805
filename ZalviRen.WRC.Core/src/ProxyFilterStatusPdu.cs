namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Nodes.Enums;
    using System;
    using System.Linq;

    /// <summary>
    /// This type is sent from the proxy server to the proxy client to convey the current value of the Proxy Filter state.
    /// </summary>
    /// <seealso cref="ZalviRen.WRC.Core.ProxyConfigurationPdu" />
    public class ProxyFilterStatusPdu : ProxyConfigurationPdu
    {
        /// <summary>
        /// Gets the type of the proxy filter.
        /// </summary>
        /// <value>
        /// The type of the proxy filter.
        /// </value>
        public FilterType ProxyFilterType => (FilterType)PacketBytes[1];

        /// <summary>
        /// Gets the number of addresses.
        /// </summary>
        /// <value>
        /// The number of addresses.
        /// </value>
        public Int16 NumberOfAddresses => BitConverter.ToInt16(GetBytes(2, 2), 0);

        /// <summary>
        /// Constructor invoked during de-serialization process only
        /// </summary>
        /// <param name="payload">The payload.</param>
        public ProxyFilterStatusPdu(byte[] payload) 
            : base((ProxyConfigurationOpcode)payload[0], payload.Skip(1).ToArray())
        {
        }

        /// <summary>
        /// Debug constructor only
        ///  Initializes a new instance of the <see cref="ProxyFilterStatusPdu"/> class.
        /// </summary>
        /// <param name="filterType">Type of the filter.</param>
        /// <param name="numberOfAddresses">The number of addresses.</param>
        public ProxyFilterStatusPdu(FilterType filterType, Int16 numberOfAddresses) 
            : base(ProxyConfigurationOpcode.FilterStatus, 
                   new byte[] { (byte)filterType }.Concat(BitConverter.GetBytes(numberOfAddresses)).ToArray())
        {
        }
    }
}
