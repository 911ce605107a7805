/*
 * Immutable pairing of a device ID with one of its pole numbers, as stored in channel lists.
 */
namespace ZalviRen.nLight.SensorNet.Devices
{
	public class DevicePole
	{
		public string DeviceID { get; private set; }
		public int PoleNumber { get; private set; }

		public DevicePole(string deviceID, int poleNumber)
		{
			DeviceID = deviceID;
			PoleNumber = poleNumber;
		}
	}
}
