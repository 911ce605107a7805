/*
 * Builds the network summary request, which is the NetworkSummaryGet command with no data bytes.
 */
namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class NetworkSummaryGetPayload : BasePayload
    {
        // Const fields
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.NetworkSummaryGet;

        public NetworkSummaryGetPayload()
            : base(VendorModelCommandEnums.JalrotraConfigurator.NetworkSummaryGet)
        {
        }
    }
}
