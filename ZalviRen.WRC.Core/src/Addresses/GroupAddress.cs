/*
 * Wraps an address that has to sit in the group ranges. The byte constructor is also reached
 * through the string and channel paths. It checks the value against 0xC000–0xFFFF and throws for
 * the reserved 0xC080–0xFDFF band, unless the value equals the base class's unassigned value.
 * Channel numbers map to 0xC000–0xC07F, just below that band, and the named static addresses other
 * than UnassignedGroupAddress sit at 0xFE00 and above. IsGroupAddress reuses these checks by
 * trying to construct one.
 */
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Validation;
using System;

namespace ZalviRen.WRC.Core.Addresses
{
	public class GroupAddress : Address
	{
		private const int MinAllowedAddress = 0xC000;
		private const int MaxAllowedAddress = 0xFFFF;

		public static readonly GroupAddress AllFullPower = new GroupAddress("FE00");
		public static readonly GroupAddress AllLowPower = new GroupAddress("FE01");
		public static readonly GroupAddress AllRelayCapable = new GroupAddress("FE02");
		public static readonly GroupAddress AllProxyCapable = new GroupAddress("FE03");
		public static readonly GroupAddress AllFriendCapable = new GroupAddress("FE04");
		public static readonly GroupAddress AllConfiguratorCapable = new GroupAddress("FE05");
		public static readonly GroupAddress StandbyConfigurator = new GroupAddress("FE06");
		public static readonly GroupAddress TheConfigurator  = new GroupAddress("FE07");
		public static readonly GroupAddress UnassignedGroupAddress = new GroupAddress("0000");

		public static readonly GroupAddress AllProxies = new GroupAddress("FFFC");
		public static readonly GroupAddress AllFriends = new GroupAddress("FFFD");
		public static readonly GroupAddress AllRelays = new GroupAddress("FFFE");
		public static readonly GroupAddress AllNodes = new GroupAddress("FFFF");

		public GroupAddress(byte[] address) : base(address)
        {
			var addressIntValue = Convert.ToInt32(this.ToBytes().BytesToUInt32());

            // The unassigned value skips both checks. Any other value is checked against the full
            // group span first and then against the reserved band.
            if (addressIntValue != UnassignedAddressValue.HexToBytes().BytesToUInt32())
			{
				addressIntValue.ValidateNumberForOutOfRange("addressIntValue", MinAllowedAddress, MaxAllowedAddress);
				if ((addressIntValue >= MinReservedAddress) && (addressIntValue <= MaxReservedAddress))
				{
					throw new ArgumentOutOfRangeException(string.Format("Group addresses between {0:X} and {1:X} are reserved", MinReservedAddress, MaxReservedAddress));
				}
			}
        }

        public GroupAddress(string address) : this(address.HexToBytes()) { }

		public static bool IsGroupAddress(Address address)
		{
			bool isGroupAddress = false;

			// Any exception, whether from a null argument or a failed check, leaves the result
			// false.
			try
			{
				new GroupAddress(address.ToBytes());
				isGroupAddress = true;
			}
			catch { }

			return isGroupAddress;
		}

		private const int MinReservedAddress = 0xC080;
		private const int MaxReservedAddress = 0xFDFF;
		/// <summary>
		/// Maps channels 1 to 128 onto consecutive addresses from 0xC000. Channel 1 gives 0xC000,
		/// and channel 128 gives 0xC07F, the last address below the reserved band.
		/// </summary>
		public static GroupAddress FromChannelNumber(int channel)
		{
			channel.ValidateNumberForOutOfRange(nameof(channel), MinAllowedChannelNumber, MaxAllowedChannelNumber);

			return new GroupAddress(((UInt16)(MinAllowedAddress + channel - 1)).UInt16ToBytes());
		}

        private const int MinAllowedChannelNumber = 1;
        private const int MaxAllowedChannelNumber = 128;
        /// <summary>
        /// Inverse of FromChannelNumber: 0xC07F − 0xC000 + 1 = 128.
        /// </summary>
        public int ChannelNumber => this.ToBytes().BytesToUInt16() - MinAllowedAddress + 1;
	}
}
