/*
 * Pairs a DALI driver number with a virtual device number.
 */
namespace ZalviRen.nLight.SensorNet.Devices
{
	public class DaliDriverOutputMapping
	{
		public int DriverNumber
		{
			get;
			set;
		}

		public int VirtualDeviceNumber
		{
			get;
			set;
		}

	}
}
