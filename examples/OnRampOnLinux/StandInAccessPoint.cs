// The host's part for the stand-in nConfig access point (stubs/NConfigAccessPoint): it puts the access point and its
// devices in range of the Android stand-in's Bluetooth, as a phone would find a real one.
using System;
using System.Linq;
using NConfigAccessPoint;

namespace OnRampOnLinux
{
    internal static class StandInAccessPoint
    {
        public static IDisposable PutInRange()
        {
            var accessPoint = AccessPoint.WithDevices();
            Console.Error.WriteLine($"[OnRampOnLinux] stand-in access point {AccessPoint.Id} (\"{accessPoint.Name}\", {accessPoint.SerialId}) in range with "
                + string.Join(", ", accessPoint.Devices.Select(d => $"{d.Label} {d.Id}")));
            return AndroidPeripheral.PutInRange(accessPoint);
        }
    }
}
