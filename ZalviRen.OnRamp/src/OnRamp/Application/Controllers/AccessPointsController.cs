/*
 * Starts and stops a Bluetooth LE scan for access points, logging each request as a tracked event.
 * Starting clears the shared behavior list and, unless a scan is already running, resets the BLE
 * client before scanning.
 */
#region Using Directives

using System.Threading.Tasks;

using ZalviRen.OnRamp.Application.BehaviorProgramming;
using ZalviRen.OnRamp.Application.Interfaces;

#endregion

namespace ZalviRen.OnRamp.Application.Controllers
{
    public class AccessPointsController : IController
    {
        private App App { get; set; }

        public AccessPointsController(App app)
        {
            App = app;
        }

        public async Task StartScanning()
        {
			App.TrackEvent("Start scanning for OnRamp devices");
            // Cleared before the scanning check, so a second start while a scan runs still drops
            // the behaviors.
            BehaviorProgramming.Behaviors.Behaviours = null;
            if (App.BleAdapter.IsScanning) return;

            await App.BleResetClientAsync().ConfigureAwait(false);
            await App.ScanForDevicesAsync().ConfigureAwait(false);
        }

        public async Task StopScanning()
        {
            App.TrackEvent("Stop scanning for OnRamp devices");
            await App.StopScanningForDevices().ConfigureAwait(false);
        }

    }
}
