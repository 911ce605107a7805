/*
 * Two-byte address held as a four-character hex string; both constructors enforce the length
 * through ImmutableBinary, and UnassignedAddress holds the "0000" value.
 */
using ZalviRen.WRC.Core.Base;

namespace ZalviRen.WRC.Core.Addresses
{
    public class Address : ImmutableBinary
    {
        protected const string UnassignedAddressValue = "0000";

        public Address(string address)
            : base(address, 2)
        {
        }

        public Address(byte[] address)
            : base(address, 2)
        {
        }

        public string AddressString => ToString();

        public Address ToAddress() => new Address(ToString());

        public static Address UnassignedAddress = new Address(UnassignedAddressValue);
    }
}
