/*
 * Runs a caller-supplied job over a BLE mesh proxy client for one access point, carrying the mesh
 * keys and IV index that the connection needs. The outcome handling matches the other connected
 * tasks: a null client calls the failure action, cancellation and other exceptions go to the base
 * handlers, and completion is signalled true afterwards.
 */
using System;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm.ClientApis;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Redbox.Application
{
    public class BleConnectedTaskWrcProxy : BleConnectedTask
    {
        private static readonly ILog Log = LogProvider.For<BleConnectedTaskWrcProxy>();

        private readonly Func<BleMeshProxyClient, Task> _delegatedTask;

        /// <summary>
        /// The keys and the IV index are only stored for readers of the task; Run passes just the
        /// client to the delegate.
        /// </summary>
        public byte[] NetworkKey { get; private set; }
        public byte[] ApplicationConfigurationKey { get; private set; }
        public byte[] ApplicationControlKey { get; private set; }
        public byte[] IvIndex { get; private set; }
        public byte[] DeviceKey { get; private set; }

        /// <summary>
        /// deviceKey comes before ivIndex in the parameter list, the reverse of the property order,
        /// so positional callers must follow this order.
        /// </summary>
        public BleConnectedTaskWrcProxy(Guid accessPointId, byte[] networkKey, byte[] applicationConfigurationKey, byte[] applicationControlKey, byte[] deviceKey, byte[] ivIndex, Func<BleMeshProxyClient, Task> delegatedTask, Func<bool, Task> failureAction) : base(accessPointId, failureAction)
        {
            _delegatedTask = delegatedTask;

            NetworkKey = networkKey;
            ApplicationConfigurationKey = applicationConfigurationKey;
            ApplicationControlKey = applicationControlKey;
            DeviceKey = deviceKey;
            IvIndex = ivIndex;
        }

        public async Task Run(BleMeshProxyClient client, bool passExceptionsForward)
        {
            var clientIsNull = client == null;
            try
            {
                if (clientIsNull)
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
                await RunGeneralException(clientIsNull, passExceptionsForward, e).ConfigureAwait(false);
            }

            // The log line and the true completion signal follow every handled path, including the
            // null-client failure.
            Log.Info("##BLE Proxy Router: Completed delegate task!");
            _completionFuture.SignalEvent(true);
            await Task.Delay(250).ConfigureAwait(false);
        }
    }
}
