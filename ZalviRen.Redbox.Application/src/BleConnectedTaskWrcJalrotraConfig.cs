/*
 * Runs a caller-supplied job over a WRC configuration client for one access point, holding the
 * passcode the connection needs. A null client calls the failure action with false, cancellation
 * goes to RunCanceledException, and any other exception goes to RunGeneralException. The
 * completion future is then signalled true.
 */
using System;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application
{
    public class BleConnectedTaskWrcJalrotraConfig : BleConnectedTask
    {
        private static readonly ILog Log = LogProvider.For<BleConnectedTaskWrcJalrotraConfig>();

        private readonly Func<WrcJalrotraConfigClient, Task> _delegatedTask;

        /// <summary>
        /// Stored for code that reads the task; Run itself does not use it.
        /// </summary>
        public byte[] ConfigurationPasscode { get; private set; }

        public BleConnectedTaskWrcJalrotraConfig(Guid accessPointId, byte[] configurationPasscode, Func<WrcJalrotraConfigClient, Task> delegatedTask, Func<bool, Task> failureAction) : base(accessPointId, failureAction)
        {
            _delegatedTask = delegatedTask;
            ConfigurationPasscode = configurationPasscode;
        }

        public async Task Run(WrcJalrotraConfigClient client, bool passExceptionsForward)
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
            catch (Exception e)
            {
                // Every exception except cancellation goes here, including SensorNet aborts,
                // carrying the null-client flag and the forwarding choice.
                await RunGeneralException(clientIsNull, passExceptionsForward, e).ConfigureAwait(false);
            }
            
            Log.Info("##BLE Router: Completed delegate task!");
            _completionFuture.SignalEvent(true);
            await Task.Delay(250).ConfigureAwait(false);
        }
    }
}
