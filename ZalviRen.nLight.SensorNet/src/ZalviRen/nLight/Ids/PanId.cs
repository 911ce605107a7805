/*
 * Two-byte PAN identifier, checked by the base class as four hex digits.
 */
namespace ZalviRen.nLight.Ids
{
	public class PanId: ImmutableBinaryId
	{
		public static readonly PanId Default = new PanId("0000");

		public PanId(string id) : base(id, 2) { }
		public PanId(byte[] id) : base(id, 2) { }
	}
}
