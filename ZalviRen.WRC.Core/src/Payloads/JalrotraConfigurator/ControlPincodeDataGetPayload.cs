/*
 * Builds the request for control pincode data, a message made of the ControlPincodeDataGet command
 * alone, with no data bytes.
 */
namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class ControlPincodeDataGetPayload : BasePayload
    {
        // Const fields
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.ControlPincodeDataGet;


        public ControlPincodeDataGetPayload()
            : base(VendorModelCommandEnums.JalrotraConfigurator.ControlPincodeDataGet)
        {
        }
    }
}
