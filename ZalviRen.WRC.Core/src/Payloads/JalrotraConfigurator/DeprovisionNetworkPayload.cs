/*
 * Builds the deprovision network message, which is the DeprovisionNetwork command with no data
 * bytes.
 */
namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class DeprovisionNetworkPayload : BasePayload
    {
        // Const fields
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.DeprovisionNetwork;

        public DeprovisionNetworkPayload()
            : base(VendorModelCommandEnums.JalrotraConfigurator.DeprovisionNetwork)
        {
        }
    }
}
