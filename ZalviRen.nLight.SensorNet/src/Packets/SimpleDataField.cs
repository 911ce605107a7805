/*
 * Concrete DataField that adds nothing to the base bit-field logic.
 */
namespace ZalviRen.nLight.SensorNet.Packets
{
	public class SimpleDataField : DataField
	{
		public SimpleDataField(int startByte, int startBit, int bitLength) : base(startByte, startBit, bitLength)
		{
		}
	}
}
