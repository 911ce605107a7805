/*
 * Drives Bluetooth access points through the app's BLE layer: a curtsy on one device that repeats
 * until canceled, a scan refresh, and a one-after-another restore of manufacturing defaults on a
 * list of devices. Device work goes through OnWrcJalrotraConfigDevice with the default passcode,
 * and outcomes reach the caller only as events sent by Respond, not as return values. StartCurtsy
 * stays awaiting while the curtsy runs, and StopCurtsy ends it by fetching a client for the same
 * id and canceling its curtsy.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    public class AccessPointsController : BaseController
    {
        static readonly ILog Log = LogProvider.For<AccessPointsController>();

        public AccessPointsController(App app) : base(app)
        {
        }

        /// <summary>
        /// Completes only once the curtsy loop ends, and errors are logged and tracked rather than
        /// rethrown to the caller.
        /// </summary>
        public async Task StartCurtsy(Guid id)
        {
            try
            {
                await OnWrcJalrotraConfigDevice(
                    id, 
                    DefaultPasscode, 
                    async (client) => {
                             await client.CurtsyUntilCanceled(CurtsyInterval).ConfigureAwait(false);
                        },
                    (taskCanceled) => {
                            Respond("accessPoints:curtsyError");
                            return TaskTools.NoOp();
                        }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppAnalytics.TrackException(ex, "Error during curtsy");
                Log.Error($"Exception starting curtsy: {ex}");
            }
            finally
            {
                // Sent on every exit path: normal end, cancellation callback or caught exception.
                Respond("accessPoints:curtsyStopped");
            }
        }

        public async Task StopCurtsy(Guid id)
        {
            // Passing askToBond false fetches a client for the id without asking to bond.
            var client = await this.Ble
                            .GetWrcJalrotraConfigBleClientAsync(
                                id, 
                                passcode: DefaultPasscode, 
                                askToBond: false)
                            .ConfigureAwait(false);
            // When no client is returned there is nothing to cancel, but the pending connection
            // attempt is still canceled below.
            client?.CancelCurtsy();

            await this.Ble.CancelCurrentConnectionAttempt().ConfigureAwait(false);
        }

        public void Refresh()
        {
            TryActivateScans();
        }

        /// <summary>
        /// Devices are reset one at a time in list order, and a failure on one device does not stop
        /// the rest. With an empty list the loop is skipped, successfulCount equals totalCount at
        /// 0, and the single final report shows Success at 100 percent with count 0.
        /// </summary>
        public async Task Reset(List<Guid> ids)
        {
            int successfulCount = 0;
            int totalCount = ids.Count;
            WrcTaskStatus status = WrcTaskStatus.InProgress;
            int completedCount = 0;

            foreach (var tuple in ids.Select((value, index) => (value, index)))
            {
                Guid id = tuple.value;
                // Set before the awaited call so the callback reports this device's position.
                completedCount = tuple.index + 1;

                // reset
                await OnWrcJalrotraConfigDevice(
                    id,
                    DefaultPasscode,
                    async (client) =>
                    {
                        try
                        {
                            await client.RestoreManufacturingDefaults()
                                .ConfigureAwait(false);
                            // Reached only if the restore finishes without throwing, so it counts
                            // successes only.
                            successfulCount++;
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            // Report progress regardless of whether or not it was successful
                            var percentage = (100 * completedCount / totalCount);
                            // Integer division rounds down: the second of three devices reports
                            // 100*2/3 = 66. Status here is still InProgress, since it changes only
                            // after the loop.
                            this.Respond("accessPointsReset:progress",
                                new List<object>
                                {
                                new
                                {
                                    percentage,
                                    status,
                                    count = completedCount
                                }
                            });
                        }
                    },
                    (_) => TaskTools.NoOp(),
                    commitWrite: true)
                    .ConfigureAwait(false);
            }

            // Success only if every device restored; one failure out of three gives Error with
            // failed 1 and total 3.
            status = successfulCount == totalCount ?
                WrcTaskStatus.Success :
                WrcTaskStatus.Error;
            var apSummary = new
            {
                failed = totalCount - successfulCount,
                total = totalCount
            };

            this.Respond("accessPointsReset:progress",
                new List<object>
                {
                    new
                    {
                        percentage = 100,
                        status,
                        count = completedCount,
                        accessPoints = apSummary
                    }
                });
        }
    }
}
