/*
 * Air device type identifier whose constructors require exactly two bytes, or four hex digits.
 */
namespace ZalviRen.nLight.Ids
{
	public class AirDeviceType : ImmutableBinaryId
	{
		public static readonly AirDeviceType Default = new AirDeviceType("0000");

		public AirDeviceType(string type) : base(type, 2) { }
		public AirDeviceType(byte[] type) : base(type, 2) { }
	}
}
