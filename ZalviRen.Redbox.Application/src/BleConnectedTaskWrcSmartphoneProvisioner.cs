/*
 * Wraps a provisioning delegate so a BLE router can run it against a
 * WrcSmartphoneProvisioningClient, route cancellation and other failures to the base class
 * handlers, then signal completion, while the passcode is stored and exposed read-only.
 */
using System;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application
{
    public class BleConnectedTaskWrcSmartphoneProvisioner : BleConnectedTask
    {
        private static readonly ILog Log = LogProvider.For<BleConnectedTaskWrcSmartphoneProvisioner>();

        private readonly Func<WrcSmartphoneProvisioningClient, Task> _delegatedTask;

        public byte[] ConfigurationPasscode { get; private set; }

        public BleConnectedTaskWrcSmartphoneProvisioner(Guid accessPointId, byte[] configurationPasscode, Func<WrcSmartphoneProvisioningClient, Task> delegatedTask, Func<bool, Task> failureAction) : base(accessPointId, failureAction)
        {
            _delegatedTask = delegatedTask;
            // Stored as given, with no null or length check.
            ConfigurationPasscode = configurationPasscode;
        }

        /// <summary>
        /// Same flow as the other connected tasks. There is no special handling for aborted
        /// requests, so those go through RunGeneralException.
        /// </summary>
        public async Task Run(WrcSmartphoneProvisioningClient client, bool passExceptionsForward)
        {
            // Computed before the try so the general handler is told whether the client was
            // missing.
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
                // OperationCanceledException is an Exception, so this catch must stay above the
                // general one.
                await RunCanceledException().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // If this handler rethrows, the completion signal below is skipped.
                await RunGeneralException(clientIsNull, passExceptionsForward, e).ConfigureAwait(false);
            }
            
            Log.Info("##BLE Router: Completed delegate task!");
            // Releases anything awaiting this task whether the delegate succeeded or failed.
            _completionFuture.SignalEvent(true);
            // Run returns 250 ms after completion is signalled.
            await Task.Delay(250).ConfigureAwait(false);
        }
    }
}
