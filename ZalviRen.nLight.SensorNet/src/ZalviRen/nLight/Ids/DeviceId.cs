namespace ZalviRen.nLight.Ids
{
	/// <summary>
	/// Four-byte device ID held as eight hex characters; the FFFFFFFx values are reserved special
	/// addresses.
	/// </summary>
	public class DeviceId : ImmutableBinaryId
	{
		public static readonly DeviceId StandardComKitID	= new DeviceId("FFFFFFF0");
		public static readonly DeviceId WiFiComKitID		= new DeviceId("FFFFFFF1");
		public static readonly DeviceId FrescoID			= new DeviceId("FFFFFFF2");
		public static readonly DeviceId FrescoMainProcessorID = new DeviceId("FFFFFFF3");
		public static readonly DeviceId AirGatewayAlias = new DeviceId("FFFFFFF9");
		public static readonly DeviceId GlobalBroadcastID	= new DeviceId("FFFFFFFC");
		public static readonly DeviceId BroadcastID			= new DeviceId("FFFFFFFD");
		public static readonly DeviceId RedboxConnectedId = new DeviceId("FFFFFFFA");
		
		public DeviceId(string id) : base(id, 4) { }
		public DeviceId(byte[] id) : base(id, 4) { }

		/// <summary>
		/// This method is a temporary patch to hand an issue that occurs when the Device Id is translated into a NetworkAddress.
		/// The issue appears to stem from a situation where addresses are being built from a sensorview device id low
		/// in the 0x0000 0000 - 0x0000 FFFF range. Probably the resulting NetworkAddresses should be using 0x1000 in the
		/// high word instead of 0x0000.
		/// </summary>
		/// <returns></returns>
		public NetworkAddress ToNetworkAddress()
		{
			// Only IDs whose high word is 0000 map to a two-byte network address; any other ID
			// throws.
			if (IdString.Substring(0, 4) != "0000")
			{
				throw new System.InvalidOperationException(string.Format("The device ID {0} cannot be represented as a network address", IdString));
			}
			return new NetworkAddress(IdString.Substring(4, 4));
		}

		/// <summary>
		/// Keeps the low word and forces the high word to 1000, so 0000ABCD becomes 1000ABCD.
		/// </summary>
		public KludgyDeviceId ToKludgyDeviceId()
		{
			return new KludgyDeviceId("1000" + IdString.Substring(4, 4));
		}
	}
}
