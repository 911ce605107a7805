/*
 * Runs repeated Bluetooth device scans until stopped. StartContinuousScanning loops a single scan
 * followed by a cancellable four-second pause, and StopScanning cancels that pause and deactivates
 * scans. Both share one static cancellation source, so stopping affects the running loop of any
 * instance. Each single scan gets its own 20-second token, whose source is disposed when Ble
 * reports that scans stopped.
 */
using ZalviRen.Redbox.Application.Enums.NConfig;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Redbox.Application.Models;
using System.Threading;

namespace ZalviRen.Redbox.Application.Controllers.NCONFIG
{
    public class AccessPointsController : BaseController
    {
        private static readonly ILog Log = LogProvider.For<AccessPointsController>();
        /// <summary>
        /// Static and replaced on every start, so StopScanning cancels the source of the most
        /// recent loop.
        /// </summary>
        private static CancellationTokenSource _delayCTS = new CancellationTokenSource();
        public const int TimeoutBetweenScans = 4000;

        public AccessPointsController(App app) : base(app)
        {
        }

        public void StopScanning()
        {
            try
            {
                _delayCTS.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // the scanning loop has already ended
            }
            Ble.DeactivateScans();
        }

        public async Task StartContinuousScanning()
        {
            // Scanning starts only while Ble reports disconnected; otherwise the returned task is
            // already complete.
            if (!Ble.IsDisconnected) return;

            _delayCTS = new CancellationTokenSource();

            // A cancelled delay surfaces as TaskCanceledException, is swallowed, and this check
            // then ends the loop; other errors are logged and the next scan starts without the
            // pause.
            while (!_delayCTS.IsCancellationRequested)
            {
                try
                {
                    await SingleScan().ConfigureAwait(false);

                    //Delay between each scan
                    await Task.Delay(TimeoutBetweenScans, _delayCTS.Token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // we intentionally canceled the scanning
                }
                catch (Exception ex)
                {
                    AppAnalytics.TrackException(ex, "Exception during nLW continuous scanning");
                    Log.Error($"Exception during nLW continuous scanning: {ex}");
                }
            }

            // Disposed only after the loop ends; a later StopScanning tolerates the disposed
            // source while it is still referenced.
            _delayCTS.Dispose();
        }

        private async Task SingleScan()
        {
            var cancellationTokenSource = new CancellationTokenSource(20000);

            void DisposeCancellationToken()
            {
                cancellationTokenSource?.Dispose();
                Ble.ScansStopped -= DisposeCancellationToken;
            }

            await Ble.ScanForDevicesAsync(cancellationTokenSource.Token).ConfigureAwait(false);

            Ble.ScansStopped -= DisposeCancellationToken;
            // The token source outlives this method; the handler disposes it and detaches itself
            // when Ble raises ScansStopped.
            Ble.ScansStopped += DisposeCancellationToken;
        }
    }
}
