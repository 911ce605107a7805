/*
 * Builds the address block request, whose single data byte is the block size, 100 when no size is
 * given.
 */
using ZalviRen.Utils.Validation;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class GetAddressBlockPayload : BasePayload
    {
        // Const fields
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.GetAddressBlock;


        public GetAddressBlockPayload()
            : this(100)
        {
        }

        public GetAddressBlockPayload(int size)
            : base(VendorModelCommandEnums.JalrotraConfigurator.GetAddressBlock, new[] { (byte)size })
        {
            // Sizes outside 1 to 100 throw here, after the byte was already cast for the base
            // constructor.
            ValidationHelper.ValidateNumberForOutOfRange(size, nameof(size), 1, 100);
        }

        // Properties
        public int Size => Data[0];
    }
}
