using System;
using WrcStandIn;
using ZalviRen.Foundation.BluetoothLE;

namespace RedboxOnLinux
{
    /// <summary>
    /// The host's part for WRC devices: in simulator mode, puts two stand-in WRC devices in range
    /// of the simulated adapter, beside the simulated nLight AIR site: a factory-fresh one and one
    /// that started a network of its own.
    /// </summary>
    public static class WrcDevicesInRange
    {
        public static readonly Guid FirstId = Guid.Parse("00000000-0000-0000-0000-00000000e001");
        public static readonly Guid SecondId = Guid.Parse("00000000-0000-0000-0000-00000000e002");

        public static void Add()
        {
            if (ZalviRen.Redbox.Application.App.GetInstance?.Ble.Adapter is MockBleAdapter adapter)
            {
                WrcStandInDevice.PutInRange(adapter, FirstId, "WRC 1", 0x0001);
                // The second one has started a network of its own, still with the factory passcode.
                var second = WrcStandInDevice.PutInRange(adapter, SecondId, "WRC 2", 0xF101);
                second.State.StartNewNetwork();
                second.Advertise();
            }
        }
    }
}
