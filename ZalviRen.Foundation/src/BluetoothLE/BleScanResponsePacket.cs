/*
 * Plain container for a scan response's hex and ASCII text values.
 */
namespace ZalviRen.Foundation.BluetoothLE
{
	public class BleScanResponsePacket
	{
		public string HexValue { get; set; }

		public string ASCIIValue { get; set; }

		public BleScanResponsePacket()
		{
		}
	}
}
