namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Addresses;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// This type removes a list of addresses from the proxy filter
    /// </summary>
    /// <seealso cref="ZalviRen.WRC.Core.ProxyConfigurationPdu" />
    public class ProxyFilterRemoveAddressPdu : ProxyConfigurationPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyFilterRemoveAddressPdu"/> class.
        /// </summary>
        /// <param name="filterAddresses">The filter addresses.</param>
        public ProxyFilterRemoveAddressPdu(List<Address> filterAddresses)
            : base(ProxyConfigurationOpcode.RemoveAddressesFromFilter, filterAddresses.SelectMany(i => i.ToBytes()).ToArray())
        {
        }
    }
}
