namespace ZalviRen.WRC.Core
{
    using ZalviRen.WRC.Core.Nodes.Enums;

    /// <summary>
    /// Represents a proxy config filter pdu.  Value is 0 = Whitelist filter type, Value is 1 = Blacklist filter type 
    /// </summary>
    /// <seealso cref="ZalviRen.WRC.Core.ProxyConfigurationPdu" />
    public class SetProxyFilterPdu : ProxyConfigurationPdu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SetProxyFilterPdu"/> class.
        /// </summary>
        /// <param name="filterType">Type of the filter.</param>
        public SetProxyFilterPdu(FilterType filterType)
            : base(ProxyConfigurationOpcode.SetFilterType, new[] { (byte)filterType })
        {
        }
    }
}
