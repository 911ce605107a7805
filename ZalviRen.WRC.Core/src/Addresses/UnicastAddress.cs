/*
 * Wraps a unicast address checked against 0x0001–0x7FFF, with an index form that counts from zero:
 * the int constructor adds one and Index subtracts it.
 */
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Validation;
using System;

namespace ZalviRen.WRC.Core.Addresses
{
	public class UnicastAddress : Address
	{
		private const int MinAllowedAddress = 0x0001;
		private const int MaxAllowedAddress = 0x7FFF;

		public UnicastAddress(byte[] address) : base(address)
		{
            var addressIntValue = Convert.ToInt32(this.ToBytes().BytesToUInt32());

			addressIntValue.ValidateNumberForOutOfRange("addressIntValue", MinAllowedAddress, MaxAllowedAddress);
		}

		public UnicastAddress(string address) : this(address.HexToBytes()) { }

		/// <summary>
		/// Index 0 becomes address 0x0001, so index 0x7FFE is the highest index that maps inside
		/// the checked range.
		/// </summary>
		public UnicastAddress(int addressIndex) : this(((UInt16)(1 + addressIndex)).UInt16ToBytes()) { }

		public static bool IsUnicastAddress(Address address)
		{
			bool isUnicastAddress = false;

			try
			{
				new UnicastAddress(address.ToBytes());
				isUnicastAddress = true;
			}
			catch { }

			return isUnicastAddress;
		}

		public int Index => this.ToBytes().BytesToUInt16() - 1;
	}
}
