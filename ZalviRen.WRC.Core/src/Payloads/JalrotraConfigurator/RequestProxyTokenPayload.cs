/*
 * Builds the request proxy token message, the RequestProxyToken command with no data bytes.
 */
namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class RequestProxyTokenPayload : BasePayload
    {
        public RequestProxyTokenPayload()
            : base(VendorModelCommandEnums.JalrotraConfigurator.RequestProxyToken)
        {
        }
    }
}
