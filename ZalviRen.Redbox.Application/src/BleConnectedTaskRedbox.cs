/*
 * Runs a caller-supplied job over a Redbox BLE client for one access point. A null client goes
 * straight to the failure action, cancellation goes to RunCanceledException, and a SensorNet abort
 * is tracked as "Communication interrupted" before the failure action runs with false. Any other
 * exception goes to RunGeneralException.
 */
using System;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.nLight.SensorNet.Comm;

namespace ZalviRen.Redbox.Application
{
    public class BleConnectedTaskRedbox : BleConnectedTask
    {
        private static readonly ILog Log = LogProvider.For<BleConnectedTaskRedbox>();

        private readonly Func<RedboxBleClient, Task> _delegatedTask; 

        public BleConnectedTaskRedbox(Guid accessPointId, Func<RedboxBleClient, Task> delegatedTask, Func<bool, Task> failureAction) : base(accessPointId, failureAction)
        {
            _delegatedTask = delegatedTask;
        }

        public async Task Run(RedboxBleClient client, bool passExceptionsForward)
        {
            var clientIsNull = client == null;
            try
            {
                if(clientIsNull)
                {
                    await _failureAction(false).ConfigureAwait(false);
                }
                else
                {
                    await _delegatedTask(client).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                await RunCanceledException().ConfigureAwait(false);
            }
            catch (SensorNetRequestAbortedException ex)
            {
                // Tracked before logging, so the abort reaches Crashes even if the log calls are
                // silent.
                AppAnalytics.TrackException(ex, "Communication interrupted");

                Log.Info(string.Format("{0}:  BLE delegate task was aborted:", DateTime.Now));
                Log.Error(ex.ToString());
                await _failureAction(false).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                await RunGeneralException(clientIsNull, passExceptionsForward, e).ConfigureAwait(false);
            }
            
            Log.Info("##BLE Router: Completed delegate task!");
            // Signalled true on every path that returns normally, whether or not the job
            // succeeded, followed by a 250 ms pause before Run completes.
            _completionFuture.SignalEvent(true);
            await Task.Delay(250).ConfigureAwait(false);
        }
    }
}
