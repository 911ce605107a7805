/*
 * Builds the set next available address message from one unicast address.
 */
using ZalviRen.Utils.Validation;
using ZalviRen.WRC.Core.Addresses;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class SetNextAvailableAddressPayload : BasePayload
    {
        // Const fields
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.SetNextAvailableAddress;


        /// <summary>
        /// The address bytes go in as ToBytes returns them, unreversed, and NextAddress hands the
        /// same bytes back to UnicastAddress.
        /// </summary>
        public SetNextAvailableAddressPayload(UnicastAddress address)
            : base(VendorModelCommandEnums.JalrotraConfigurator.SetNextAvailableAddress, address.ToBytes())
        {
        }

        // Properties
        public UnicastAddress NextAddress => new UnicastAddress(Data);
    }
}
