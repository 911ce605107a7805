/*
 * Runs repeated Bluetooth device scans for the CLS aspect until stopped. StartContinuousScanning
 * loops through one scan and then a 4000 ms wait, and StopScanning ends that loop by cancelling
 * the shared static _delayCTS and deactivating scans. Each single scan gets its own 20-second
 * cancellation source, which is disposed once the Ble object raises ScansStopped.
 */
using ZalviRen.Utils.Logging;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers.CLS
{
    public class AccessPointsController : BaseController
    {
        private static readonly ILog Log          = LogProvider.For<AccessPointsController>();

        public const    int     TimeoutBetweenScans = 4000;

        // For friendly cancelling        
        private static  CancellationTokenSource _delayCTS = new CancellationTokenSource();

        public AccessPointsController(App app) : base(app) { }

        public void StopScanning()
        {
            // Cancelling interrupts the Task.Delay between scans and makes the loop condition
            // false, so the loop exits after the current iteration.
            _delayCTS.Cancel();
            Ble.DeactivateScans();
        }

        public async Task StartContinuousScanning()
        {
            // The loop starts only when Ble reports IsDisconnected; otherwise the call returns at
            // once without scanning.
            if (this.Ble.IsDisconnected)
            {
                _delayCTS = new CancellationTokenSource();

                while (!_delayCTS.IsCancellationRequested)
                {
                    try
                    {
                        await this.SingleScan().ConfigureAwait(false);
                        await Task.Delay(TimeoutBetweenScans, _delayCTS.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (Exception e)
                    {
                        // Other failures are logged, and scanning continues with the next
                        // iteration.
                        AppAnalytics.TrackException(e, "Exception during CLS continuous scanning");
                        Log.Error($"Exception during CLS continuous scanning: {e}");
                    }
                }
                
                _delayCTS.Dispose();
                // A fresh source is left in place so that a later StopScanning or restart has an
                // uncancelled token to work with.
                _delayCTS = new CancellationTokenSource();
            }
        }

        private async Task SingleScan()
        {
            // The source cancels itself after 20000 ms, which bounds how long one scan can run.
            var cancellationTokenSource = new CancellationTokenSource(20000);

            await Ble.ScanForDevicesAsync(cancellationTokenSource.Token).ConfigureAwait(false);

            // Runs when Ble raises ScansStopped: it disposes this scan's source and then detaches
            // itself.
            void onScansStopped()
            {
                cancellationTokenSource?.Dispose();
                Ble.ScansStopped -= onScansStopped;
            }
            Ble.ScansStopped -= onScansStopped;
            Ble.ScansStopped += onScansStopped;
        }
    }
}
