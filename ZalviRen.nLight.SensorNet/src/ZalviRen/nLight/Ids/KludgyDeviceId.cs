namespace ZalviRen.nLight.Ids
{
	/// <summary>
	/// The Kludgy Device ID follows the same logic and formatting as the Device ID, but points to a PAN ID instead of a network address (to get around LoWPAN mini-hub forwarding limitations).
	/// </summary>
	public class KludgyDeviceId : DeviceId
	{
		/// <summary>
		/// Same four-byte format as DeviceId; the separate type keeps it unequal to a DeviceId with
		/// the same text.
		/// </summary>
		public KludgyDeviceId(string id) : base(id) { }
		public KludgyDeviceId(byte[] id) : base(id) { }
	}
}
