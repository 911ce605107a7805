/*
 * Builds the relinquish proxy token message, the RelinquishProxyToken command with no data bytes.
 */
namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class RelinquishProxyTokenPayload : BasePayload
    {
        public RelinquishProxyTokenPayload()
            : base(VendorModelCommandEnums.JalrotraConfigurator.RelinquishProxyToken)
        {
        }
    }
}
