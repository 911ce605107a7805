// The host's part for the stand-in nConfig access point (stubs/NConfigAccessPoint): it puts the access point and its
// devices in range of the program's adapter, the simulated one (beside the simulated nLight AIR site) in simulator
// mode, else the Android stand-in's Bluetooth.
using System;
using System.Linq;
using NConfigAccessPoint;
using ZalviRen.Foundation.BluetoothLE;

namespace RedboxOnLinux
{
    internal static class StandInAccessPoint
    {
        public static void PutInRange()
        {
            var accessPoint = AccessPoint.WithDevices();
            Console.Error.WriteLine($"[RedboxOnLinux] stand-in nConfig access point {AccessPoint.Id} (\"{accessPoint.Name}\", {accessPoint.SerialId}) in range with "
                + string.Join(", ", accessPoint.Devices.Select(d => $"{d.Label} {d.Id}")));
            if (ZalviRen.Redbox.Application.App.GetInstance.GetAdapter() is MockBleAdapter adapter)
            {
                SimulatedPeripheral.PutInRange(adapter, accessPoint);
            }
            else
            {
                AndroidPeripheral.PutInRange(accessPoint);
            }
        }
    }
}
