/*
 * Runs a caller-supplied job over an nConfig BLE client for a chosen access point and routes each
 * outcome to the base class's handlers. A null client calls the failure action instead of the job.
 * Cancellation and other exceptions go to the base handlers, and a SensorNet abort is reported to
 * analytics and treated as a failure. When any handled path finishes, the completion future is
 * signalled with true.
 */
using System;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig;

namespace ZalviRen.Redbox.Application
{
    public class BleConnectedTaskNConfig : BleConnectedTask
    {
        private static readonly ILog Log = LogProvider.For<BleConnectedTaskRedbox>();

        private readonly Func<NioBtClient, NConfigDevice, Task> _delegatedTask; 

        public readonly string PinCode;

        /// <summary>
        /// Read when Run starts and handed to the delegate, so it must be set before Run or the
        /// delegate receives null.
        /// </summary>
        public NConfigDevice CurrentDevice { get; set; }

        public BleConnectedTaskNConfig(Guid accessPointId, string pinCode, Func<NioBtClient, NConfigDevice, Task> delegatedTask, Func<bool, Task> failureAction) : base(accessPointId, failureAction)
        {
            _delegatedTask = delegatedTask;
            PinCode = pinCode;
        }

        public async Task Run(NioBtClient client, bool passExceptionsForward)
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
                    await _delegatedTask(client, CurrentDevice).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                await RunCanceledException().ConfigureAwait(false);
            }
            catch (SensorNetRequestAbortedException ex)
            {
                // This catch must stay above the general Exception catch; an abort skips
                // RunGeneralException and calls the failure action with false directly.
                AppAnalytics.TrackException(ex, "Communication interrupted");

                Log.Info("BLE delegate task was aborted:");
                Log.Error(ex.ToString());
                await _failureAction(false).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                await RunGeneralException(clientIsNull, passExceptionsForward, e).ConfigureAwait(false);
            }
            
            Log.Info("##BLE Router: Completed delegate task!");
            // Reached after success, a null client and every caught exception, so completion is
            // signalled true even when the job failed, unless a handler itself throws.
            _completionFuture.SignalEvent(true);
            await Task.Delay(250).ConfigureAwait(false);
        }
    }
}
