namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Addresses;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// This type adds a list of addresses to the proxy filter
    /// </summary>
    /// <seealso cref="ZalviRen.WRC.Core.ProxyConfigurationPdu" />
    public class ProxyFilterAddAddressPdu : ProxyConfigurationPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyFilterAddAddressPdu"/> class.
        /// </summary>
        /// <param name="filterAddresses">The filter addresses.</param>
        public ProxyFilterAddAddressPdu(List<Address> filterAddresses) 
            : base(ProxyConfigurationOpcode.AddAddressesToFilter, filterAddresses.SelectMany(i => i.ToBytes()).ToArray())
        {
        }
    }
}
