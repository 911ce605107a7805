/*
 * Two-byte group identifier; the base class rejects anything but four hex digits.
 */
namespace ZalviRen.nLight.Ids
{
	public class GroupId : ImmutableBinaryId
	{
		public static readonly GroupId Default = new GroupId("0000");

		public GroupId(string id) : base(id, 2) { }
		public GroupId(byte[] id) : base(id, 2) { }
	}
}
