using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Foundation;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Threading;

namespace ZalviRen.BluetoothLE.Zone
{
    /// <summary>
    /// Owns one BleConnection at a time. Reconnects on unexpected drops, routes notifications by
    /// characteristic id and reports communication state only when it changes.
    /// </summary>
    public class BleConnectionManagerBase
    {
        private readonly BleDeviceBase _bleDevice;
        protected BleConnection _connection;
        
        private Dictionary<Guid, Action<byte[]>> _notifyHandlers;

        private Dictionary<Guid, AutoResettingFuture<bool>> _notifyFutures;
        private AutoResettingFuture<bool> _disconnectFuture;

        protected IEnumerable<BleServiceDefinition> ConnectedServices;
        protected CancellationTokenSource DisconnectToken;

        public bool IsCommunicating
        {
            get { return _lastCommunicationStateSent; }
        }

        private bool _lastCommunicationStateSent;
        private bool _manualDisconnectTriggered;

        public event Action<bool> CommunicationStateChanged;

        public BleConnectionManagerBase(BleDeviceBase bleDevice)
        {
            _bleDevice = bleDevice;
            _notifyHandlers = new Dictionary<Guid, Action<byte[]>>();
            _notifyFutures = new Dictionary<Guid, AutoResettingFuture<bool>>();
        }

        public void AssertConnectedTo(Guid serviceId, Guid characteristicId)
        {
            var connected = _connection != null && _connection.CharacteristicRegistered(serviceId, characteristicId);

            if (!connected)
            {
                throw new InvalidOperationException("Must be connected to service/characteristic pair");
            }
        }

        /// <summary>
        /// Each call replaces DisconnectToken with a fresh 800 ms source, so CancelOpenTasks only
        /// reaches the most recently started operation.
        /// </summary>
        private CancellationToken RefreshToken()
        {
            DisconnectToken = new CancellationTokenSource(800);

            return DisconnectToken.Token;
        }


        /// <summary>
        /// Waits for an external disconnect event, resetting the disconnect Task.
        /// </summary>
        protected async Task<bool> WaitForDisconnectToComplete()
        {
            // A pending future means a disconnect is in flight. This waits for OnDisconnect, which
            // signals whether Disconnect() requested it.
            if (_disconnectFuture != null)
            {

                var expectedValue = await _disconnectFuture.ExpectEvent().ConfigureAwait(false);
                return expectedValue;
            }

            // With nothing pending, the manual flag is consumed here, so one manual disconnect is
            // reported at most once.
            var manualDisconnect = _manualDisconnectTriggered;
            _manualDisconnectTriggered = false;
            return manualDisconnect;
        }

        /// <summary>
        /// Fires events related to loss of communication, but only when an event status changes.  Reconnection events, 
        /// e.g. will not fire, because we were already not communicating.
        /// </summary>
        private void SendCommunicationStateChange(bool communicationEnabled)
        {
            // Starts false, so a drop before the first successful connect raises no event.
            if (_lastCommunicationStateSent == communicationEnabled)
            {
                return;
            }

            _lastCommunicationStateSent = communicationEnabled;
            var handler = CommunicationStateChanged;
            if (handler != null)
            {
                handler(communicationEnabled);
            }
        }

        public async Task Connect(IEnumerable<BleServiceDefinition> services)
        {
            // is our connection object out of date? then ditch it :)
            await ResetConnectionObject().ConfigureAwait(false);

            // Clears any future left by a failed earlier attempt, so it is not awaited again.
            _disconnectFuture = null;

            // Short circuit, we're still connected
            if (_connection != null)
            {
                return;
            }
            
            var connected = await TryConnectingTo(services).ConfigureAwait(false);
            if (connected)
            {
                SendCommunicationStateChange(_connection.State == ConnectionState.Connected);
                return;
            }

            // could not connect, look to see if we are waiting for a confirmed disconnect
            var connectionAbortedManually = await WaitForDisconnectToComplete().ConfigureAwait(false);
            if (connectionAbortedManually)
            {
                throw new ConnectionAbortedException("Connection was manually aborted before it was complete");
            }
            
            throw new ConnectionFailureException("Could not connect to fixture");
        }

        private async Task<bool> TryConnectingTo(IEnumerable<BleServiceDefinition> services)
        {
            // Created before connecting so a drop during the attempt resolves this future instead
            // of starting OnDisconnect's reconnect loop.
            ExpectDisconnect();

            _connection = new BleConnection(_bleDevice, services);
            _connection.Disconnected += OnDisconnect;
            _connection.Notified += OnNotification;
            ConnectedServices = services;

            try
            {
                await _connection.Connect().ConfigureAwait(false);

                // Cleared on success so later drops take the automatic reconnect path.
                _disconnectFuture = null;
                return true;
            }
            catch (ConnectionFailureException)
            {
                // our connect method already did an cancel, so we can just continue
                return false;
            }
        }

        /// <summary>
        /// Occasionally, the connection gets to a state where it can never be connected to, so this forces a resync.
        /// </summary>
        private async Task ResetConnectionObject()
        {
            await WaitForDisconnectToComplete().ConfigureAwait(false);

            if (_connection == null)
                return;

            // States not listed fall through and keep the current object.
            switch (_connection.State)
            {
                    case ConnectionState.Connected:
                    return;

                    case ConnectionState.Disconnected:
                    case ConnectionState.Dead:
                    _connection = null;
                    return;
            }
        }

        private void CancelOpenTasks()
        {
            if (DisconnectToken != null)
            {
                DisconnectToken.Cancel();
            }
        }

        public void ExpectDisconnect()
        {
            // handle an expected disconnect event that can later be awaited on
            if (_disconnectFuture == null)
            {
                _disconnectFuture = new AutoResettingFuture<bool>();
            }
        }

        /// <summary>
        /// this disconnect can be initiated manually; the misleading
        /// name originated from the "forever" flag, which identified
        /// a non-forever disconnect as conceptually a new connection.
        /// </summary>
        public virtual async Task Disconnect(bool andReconnect = false)
        {
            // Set before any await so OnDisconnect can hand it to a waiting future.
            _manualDisconnectTriggered = true;
            SendCommunicationStateChange(false);

            // Without a future, a later Disconnected event starts OnDisconnect's reconnect path.
            if (!andReconnect && _connection != null)
            {
                ExpectDisconnect();
            }

            // any awaits on this object should be in a terminable await-loop checking our result field
            CancelOpenTasks();

            if (_connection == null)
                return;

            var connection = _connection;
            await connection.Disconnect().ConfigureAwait(false);
            if (_connection == connection)
                _connection = null;
        }

        protected async Task<BleCharacteristicBase> GetCharacteristicAsync(Guid serviceId, Guid characteristicId, CancellationToken ct = default(CancellationToken))
        {
            /**
             * so we have to perform the same "inefficient" connection request every time.
             * why? because this request is NOT idempotent. now it's also not janky :).
             * going to order these methods so it is visibly obvious that because of 
             * how threading/processes work, this can happen.
             */
            AssertConnectedTo(serviceId, characteristicId);

            try
            {
                var result = await _bleDevice.DiscoverServicesAsync(new[] { serviceId }, ct).ConfigureAwait(false);
                var service = result.FirstOrDefault();

                // I hear iOS implementation will say nuhuh when you try to discover a brand new service that hasn't been present up to this point :( why.
                // A missing service or characteristic is reported as such, which the clients
                // handle, rather than as a null that fails the read or write.
                if (service != null)
                {
                    await service.DiscoverCharacteristicsAsync(ct).ConfigureAwait(false);

                    return service.Characteristics.FirstOrDefault(c => c.Id == characteristicId)
                        ?? throw new BleCharacteristicNotFoundException("Characteristic " + characteristicId + " was not found in service " + serviceId);
                }

                throw new BleCharacteristicNotFoundException("Service " + serviceId + " was not found");
            }
            catch (TaskCanceledException)
            {
                // The 800 ms token from the caller surfaces here as a timeout.
                throw new TimeoutException("Timed out fetching service characteristic");
            }
            catch (InvalidOperationException)
            {
                /*
                 * if we have made it here, we are likely in a bad disconnecn state (or, the service is reporting services no longer available?
                 * could be that cbservices are missing?)
                 * 
                 * we need to restart the connection - this must be lower-level than connection, because those
                 * queries are services/characteristics and all of that
                 * 
                 * */
                // forever disconnect will remove connection object
                await Disconnect(true).ConfigureAwait(false);

                throw new TimeoutException("Timed out fetching service characteristic");
            }

        }

        protected virtual void OnNotification(object sender, BleCharacteristicBase characteristic)
        {
            var characteristicUuid = characteristic.Id;

            // At most one handler per characteristic. It runs synchronously on the notifying
            // thread.
            if (_notifyHandlers.ContainsKey(characteristicUuid))
            {
                _notifyHandlers[characteristicUuid](characteristic.GetValue());
            }

            // read notification future uses this
            if (_notifyFutures.ContainsKey(characteristicUuid))
            {
                // Reused per characteristic; wakes whichever WaitForNotify is currently waiting.
                _notifyFutures[characteristicUuid].SignalEvent(true);
            }
        }

        /// <summary>
        /// Event handler, so failures cannot propagate to a caller. ConnectionFailureException
        /// retries below; any other exception ends the reconnect.
        /// </summary>
        protected virtual async void OnDisconnect(object sender, Guid guid)
        {

            SendCommunicationStateChange(false);

            _connection = null;

            if (_disconnectFuture != null)
            {
                // Passes the manual flag to the waiter, then returns so an expected disconnect
                // never triggers a reconnect.
                _disconnectFuture.SignalEvent(_manualDisconnectTriggered);
                _disconnectFuture = null;
                return;
            }

            // The link is gone, so in-flight reads, writes and notify waits are cancelled rather
            // than left to time out.
            CancelOpenTasks();

            /*
             * Most likely there would not be an expected disconnect if the device has stepped out of range after a fixture settings change,
             * for example. Here we expect to have a connection to a device with a service query.
             */
            
            try
            {

                await Connect(ConnectedServices).ConfigureAwait(false);
            }
            catch (ConnectionFailureException)
            {
                // Re-entering retries until Connect succeeds or throws something else.
                OnDisconnect(sender, guid);
                // run connection loop again if connection was not initiated by 
                // a call that expected a timely reconnect.
            }
            catch (Exception)
            {
                // Any other failure ends the reconnect loop; there is no caller to receive it.
            }
        }

        public void AddNotifyHandler(Guid characteristicId, Action<byte[]> notifyHandler)
        {
            // Dictionary.Add throws on a duplicate id, so a second handler for the same
            // characteristic fails.
            _notifyHandlers.Add(characteristicId, notifyHandler);

        }

        protected async Task WaitForNotify(Guid serviceId, Guid characteristicId)
        {
            AssertConnectedTo(serviceId, characteristicId);

            if (!_notifyFutures.ContainsKey(characteristicId))
            {
                // Created once per characteristic and kept, so later waits reuse the same future.
                _notifyFutures.Add(characteristicId, new AutoResettingFuture<bool>());
            }

            var notifyFuture = _notifyFutures[characteristicId];

            try
            {
                // Times out after 800 ms, or sooner if a disconnect cancels the token.
                await notifyFuture.ExpectEvent(RefreshToken()).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("Waiting for notify timed out");
            }
        }

        protected async Task WriteAsync(Guid serviceId, Guid characteristicId, byte[] data, int offset = 0, int length = -1)
        {
            AssertConnectedTo(serviceId, characteristicId);
            try
            {
                var token = RefreshToken();

                var characteristic = await GetCharacteristicAsync(serviceId, characteristicId, token).ConfigureAwait(false);

                // The lookup may finish just as the 800 ms expires. This stops the write from
                // starting on an expired budget.
                token.ThrowIfCancellationRequested();

                // 20 bytes is the payload of the default 23-byte BLE ATT MTU after its 3-byte
                // header.
                var maxChunkSize = 20;

                await characteristic.WriteAsync(data, offset, length, maxChunkSize).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("Writing to characteristic timed out");
            }
        }

        protected async Task<byte[]> ReadAsync(Guid serviceId, Guid characteristicId)
        {
            AssertConnectedTo(serviceId, characteristicId);
            try
            {
                var token = RefreshToken();

                var characteristic = await GetCharacteristicAsync(serviceId, characteristicId, token).ConfigureAwait(false);

                token.ThrowIfCancellationRequested();

                // Only the characteristic lookup is bounded by the token. The read itself gets
                // none.
                return await characteristic.ReadAsync().ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("Reading from characteristic timed out");
            }
        }
    }
}
