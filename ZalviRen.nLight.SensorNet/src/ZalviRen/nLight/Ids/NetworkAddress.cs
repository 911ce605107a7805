/*
 * Two-byte network address. ToDeviceId prefixes two zero bytes, so "12AB" becomes DeviceId
 * "000012AB", the form DeviceId.ToNetworkAddress accepts.
 */
namespace ZalviRen.nLight.Ids
{
	public class NetworkAddress : ImmutableBinaryId
	{
		public static readonly NetworkAddress RedboxDefaultId = new NetworkAddress("FFFE");
		public static readonly NetworkAddress Default = new NetworkAddress("0000");

		public NetworkAddress(string id) : base(id, 2) { }
		public NetworkAddress(byte[] id) : base(id, 2) { }

		public DeviceId ToDeviceId()
		{
			return new DeviceId("0000" + IdString);
		}
	}
}
