/*
 * Wraps a BleConnection with retrying connects, manual-disconnect tracking, per-characteristic
 * notification dispatch and characteristic reads and writes that turn cancellations into
 * TimeoutException. Connect and JotConnect first call ResetConnectionObject, which waits on any
 * pending disconnect and drops a dead connection, then make up to four TryConnectingTo attempts.
 * Each attempt builds a fresh BleConnection and hooks OnDisconnect and OnNotification to it. A
 * future made by ExpectDisconnect is signalled by OnDisconnect with whether Disconnect was called
 * by hand, which lets a failed connect report an abort rather than a plain failure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.Utils.Threading;

namespace ZalviRen.Foundation.BluetoothLE
{
    public class BleLinkBase
    {
        private static readonly ILog Log = LogProvider.For<BleLinkBase>();

        private const int DefaultConnectionTimeoutMilliseconds = 5000;
        public const int JotConnectionTimeout = 10000;
        public const int DefaultResponseTimeoutMilliseconds = 1000;
        /// <summary>
        /// Counts the first try too, so the loop calls TryConnectingTo at most four times and logs
        /// at most three retries.
        /// </summary>
        private const int ConnectionAttempts = 4;

        private BleDeviceBase _bleDevice;
        protected BleConnection _connection;
        /// <summary>
        /// Filled only through AddNotifyHandler, which uses Dictionary.Add, so registering a second
        /// handler for the same characteristic throws ArgumentException.
        /// </summary>
        private readonly Dictionary<Guid, Action<byte[]>> _notifyHandlers;
        /// <summary>
        /// Created on first WaitForNotify for a characteristic and reused after that;
        /// OnNotification signals it on every notification for that id.
        /// </summary>
        private readonly Dictionary<Guid, AutoResettingFuture<bool>> _notifyFutures;
        /// <summary>
        /// Non-null while a disconnect is expected; OnDisconnect resolves it with the
        /// manual-disconnect flag, and a failed connect attempt resolves it with false.
        /// </summary>
        private AutoResettingFuture<bool> _disconnectFuture;
        protected CancellationTokenSource DisconnectToken;
        private bool _lastCommunicationStateSent;
        private bool _connected;
        private bool _manualDisconnectTriggered;
        protected IEnumerable<BleServiceDefinition> ConnectedServices;

        public event Action<bool> CommunicationStateChanged;

        public BleLinkBase(BleDeviceBase bleDevice)
        {
            _bleDevice = bleDevice;
            _notifyHandlers = new Dictionary<Guid, Action<byte[]>>();
            _notifyFutures = new Dictionary<Guid, AutoResettingFuture<bool>>();
        }

        public bool IsCommunicating => _lastCommunicationStateSent;
        /// <summary>
        /// _connected is set true after a successful connect even if the connection state is not
        /// Connected, so HasConnection can be true while IsCommunicating is false.
        /// </summary>
        public bool HasConnection => IsCommunicating || _connected;

        public void ResetDevice(BleDeviceBase bleDevice)
        {
            _bleDevice = bleDevice;
        }

        /// <summary>
        /// Only the characteristic is checked against the current connection; serviceId is not
        /// used.
        /// </summary>
        public void AssertConnectedTo(Guid serviceId, Guid characteristicId)
        {
            if (_connection == null || !_connection.CharacteristicRegistered(characteristicId))
                throw new InvalidOperationException("Must be connected to service/characteristic pair");
        }

        /// <summary>
        /// The source cancels itself after millisecondsDelay, and it is stored so that
        /// CancelOpenTasks can cancel the latest one early.
        /// </summary>
        protected CancellationToken RefreshToken(int millisecondsDelay)
        {
            DisconnectToken = new CancellationTokenSource(millisecondsDelay);
            return DisconnectToken.Token;
        }

        /// <summary>
        /// With no disconnect pending, the manual flag is returned and then cleared, so a manual
        /// abort is reported to one caller only.
        /// </summary>
        protected async Task<bool> WaitForDisconnectToComplete()
        {
            if (_disconnectFuture != null)
            {
                Log.Info("Waiting on disconnect...");
                return await _disconnectFuture.ExpectEvent().ConfigureAwait(false);
            }

            var result = _manualDisconnectTriggered;
            _manualDisconnectTriggered = false;
            return result;
        }

        /// <summary>
        /// Repeated values are dropped, so subscribers see only changes; _connected is kept in step
        /// with the reported state.
        /// </summary>
        private void SendCommunicationStateChange(bool communicationEnabled)
        {
            if (_lastCommunicationStateSent == communicationEnabled) return;
            Log.Info($"Communication state changed: {(communicationEnabled ? "Communicating" : "Stopped")}");
            _connected = communicationEnabled;
            _lastCommunicationStateSent = communicationEnabled;
            // Nothing is raised if nothing has subscribed to
            // CommunicationStateChanged.
            CommunicationStateChanged?.Invoke(communicationEnabled);
        }

        /// <summary>
        /// Behaves like Connect except for the longer default timeout and the log and exception
        /// texts.
        /// </summary>
        public async Task JotConnect(IEnumerable<BleServiceDefinition> services, int millisecondsTimeout = JotConnectionTimeout)
        {
            Log.Info("Attempting to JOT connect...");
            // Waits out any pending disconnect first; if the old connection is still Connected it
            // is kept and the early return below skips the retry loop without raising an event.
            await ResetConnectionObject().ConfigureAwait(false);
            _disconnectFuture = null;

            if (_connection != null) return;

            var connected = false;
            var attempt = 0;

            while (attempt < ConnectionAttempts && !connected)
            {
                if (attempt > 0) Log.Info($"Retry attempt {attempt}, connecting to JOT device");
                connected = await TryConnectingTo(services, millisecondsTimeout).ConfigureAwait(false);
                attempt++;
            }

            if (connected)
            {
                _connected = true;
                // Subscribers get true only if the connection reports Connected; otherwise no
                // event is raised, because the last state sent is already false.
                SendCommunicationStateChange(_connection.State == ConnectionState.Connected);
                return;
            }

            _connected = false;
            // Failed attempts leave _disconnectFuture null, so this reads
            // _manualDisconnectTriggered; a Disconnect call made during the attempts turns the
            // failure into ConnectionAbortedException.
            if (await WaitForDisconnectToComplete().ConfigureAwait(false))
            {
                Log.Info("JOT Connection manually aborted before completion.");
                throw new ConnectionAbortedException(
                    "JOT Connection was manually aborted before it was complete");
            }
            else
            {
                Log.Info("JOT Connection could not be established.");
                throw new ConnectionFailureException("JOT Could not connect to fixture");
            }
        }

        public async Task Connect(IEnumerable<BleServiceDefinition> services, int millisecondsTimeout = DefaultConnectionTimeoutMilliseconds)
        {
            Log.Info("Attempting to connect...");
            await ResetConnectionObject().ConfigureAwait(false);
            _disconnectFuture = null;

            if (_connection != null) return;

            var connected = false;
            var attempt = 0;

            while (attempt < ConnectionAttempts && !connected)
            {
                if (attempt > 0) Log.Info($"Retry attempt {attempt}, connecting to nLa device");
                connected = await TryConnectingTo(services, millisecondsTimeout).ConfigureAwait(false);
                attempt++;
            }

            if (connected)
            {
                _connected = true;
                SendCommunicationStateChange(_connection.State == ConnectionState.Connected);
                return;
            }

            _connected = false;
            if (await WaitForDisconnectToComplete().ConfigureAwait(false))
            {
                Log.Info("Connection manually aborted before completion.");
                throw new ConnectionAbortedException(
                    "Connection was manually aborted before it was complete");
            }
            else
            {
                Log.Info("Connection could not be established.");
                throw new ConnectionFailureException("Could not connect to fixture");
            }
        }

        /// <summary>
        /// Returns false only for ConnectionFailureException; any other exception from Connect
        /// reaches the caller and ends the retry loop.
        /// </summary>
        private async Task<bool> TryConnectingTo(IEnumerable<BleServiceDefinition> services, int millisecondsTimeout)
        {
            try
            {
                // Creating the future before connecting lets a disconnect raised during Connect be
                // awaited; on success it is cleared again below.
                ExpectDisconnect();
                _connection = new BleConnection(_bleDevice, services);
                _connection.Disconnected += OnDisconnect;
                _connection.Notified += OnNotification;
                ConnectedServices = services;
                await _connection.Connect(millisecondsTimeout).ConfigureAwait(false);
                _disconnectFuture = null;
                return true;
            }
            catch (ConnectionFailureException ex)
            {
                Log.Error($"Connection failure: {ex}");
                _connection = null;
                // A failed attempt releases anyone awaiting the disconnect with false, meaning not
                // a manual disconnect.
                _disconnectFuture?.SignalEvent(false);
                _disconnectFuture = null;
                return false;
            }
        }

        private async Task ResetConnectionObject()
        {
            await WaitForDisconnectToComplete().ConfigureAwait(false);
            if (_connection != null)
            {
                if (_connection.State == ConnectionState.Connected)
                {
                    // a connection already exists, return
                    return;
                }
                // Connections in any other state are kept, and the caller then returns early
                // because _connection is non-null.
                if (_connection.State == ConnectionState.Disposed || _connection.State == ConnectionState.Disconnected)
                    _connection = null;
            }
        }

        private void CancelOpenTasks()
        {
            if (DisconnectToken == null) return;
            DisconnectToken.Cancel();
        }

        /// <summary>
        /// Keeps an existing future so that earlier waiters and later ones share a single result.
        /// </summary>
        public void ExpectDisconnect()
        {
            if (_disconnectFuture != null) return;
            _disconnectFuture = new AutoResettingFuture<bool>();
        }

        /// <summary>
        /// The manual flag is set and false is raised before teardown, so OnDisconnect, which fires
        /// during teardown, resolves waiters with true.
        /// </summary>
        public virtual async Task Disconnect()
        {
            Log.Info("Starting manual disconnect...");
            _manualDisconnectTriggered = true;
            SendCommunicationStateChange(false);
            if (_connection == null)
            {
                _disconnectFuture = null;
                return;
            }
                
            ExpectDisconnect();
            // Cancels only the most recent RefreshToken source, which is the one used by the
            // latest WaitForNotify.
            CancelOpenTasks();
            await _connection.Disconnect().ConfigureAwait(false);
            _connection = null;
        }
        
        protected BleCharacteristicBase GetCharacteristicAsync(Guid serviceId, Guid characteristicId)
        {
            AssertConnectedTo(serviceId, characteristicId);
            return _connection.GetCharacteristic(characteristicId);
        }

        /// <summary>
        /// A characteristic can have both a handler and a waiting future, and both are served by
        /// the same notification.
        /// </summary>
        protected virtual void OnNotification(object sender, BleCharacteristicBase characteristic)
        {
            var charGuid = characteristic.Id;
            if (_notifyHandlers.ContainsKey(charGuid))
            {
                _notifyHandlers[charGuid](characteristic.GetValue());
            }
            if (_notifyFutures.ContainsKey(charGuid))
            {
                _notifyFutures[charGuid].SignalEvent(true);
            }
            if (!_notifyFutures.ContainsKey(charGuid) &&
                !_notifyHandlers.ContainsKey(charGuid))
            {
                Log.Info($"Received notification on {charGuid} but no one listening");
            }
        }

        /// <summary>
        /// Clears the connection, so AssertConnectedTo throws for any later read, write or wait
        /// until the next connect.
        /// </summary>
        protected virtual void OnDisconnect(object sender, Guid guid)
        {
            SendCommunicationStateChange(false);
            _connection = null;
            if (_disconnectFuture != null)
            {
                _disconnectFuture.SignalEvent(_manualDisconnectTriggered);
                _disconnectFuture = null;
                return;
            }
        }

        public void AddNotifyHandler(Guid characteristicId, Action<byte[]> notifyHandler)
        {
            _notifyHandlers.Add(characteristicId, notifyHandler);
        }

        /// <summary>
        /// Awaits the next notification on the characteristic; a notification that came before this
        /// call is not awaited here.
        /// </summary>
        protected async Task WaitForNotify(Guid serviceId, Guid characteristicId,
            int millisecondsDelay = DefaultResponseTimeoutMilliseconds)
        {
            AssertConnectedTo(serviceId, characteristicId);
            if (!_notifyFutures.ContainsKey(characteristicId))
            {
                _notifyFutures.Add(characteristicId, new AutoResettingFuture<bool>());
            }
            var future = _notifyFutures[characteristicId];
            try
            {
                // RefreshToken replaces the shared DisconnectToken, so a Disconnect during this
                // wait cancels it and the wait surfaces as a timeout.
                await future.ExpectEvent(RefreshToken(millisecondsDelay)).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("Waiting for notify timed out");
            }
        }

        protected virtual async Task WriteAsync(Guid serviceId, Guid characteristicId, byte[] data,
            int offset = 0, int length = -1)
        {
            AssertConnectedTo(serviceId, characteristicId);
            try
            {
                // The last argument, 20, is passed to the characteristic's WriteAsync as a fixed
                // value here; a length of -1 is passed through unchanged.
                await GetCharacteristicAsync(serviceId, characteristicId).WriteAsync(
                    data, offset, length, 20).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("Writing to characteristic timed out");
            }
            catch (OperationCanceledException taskEx)
            {
                throw new TimeoutException(taskEx.Message);
            }
        }

        protected virtual async Task WriteWithoutResponseAsync(Guid serviceId, Guid characteristicId, byte[] data,
            int offset = 0, int length = -1, int chunkSize = 20)
        {
            AssertConnectedTo(serviceId, characteristicId);
            try
            {
                // Unlike WriteAsync, the caller chooses the chunk size, which defaults to 20.
                await GetCharacteristicAsync(serviceId, characteristicId).FastWrite(
                    data, offset, length, chunkSize).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("Writing to characteristic timed out");
            }
            catch (OperationCanceledException taskEx)
            {
                throw new TimeoutException(taskEx.Message);
            }
        }

        protected async Task<byte[]> ReadAsync(Guid serviceId, Guid characteristicId)
        {
            AssertConnectedTo(serviceId, characteristicId);
            try
            {
                return await GetCharacteristicAsync(serviceId, characteristicId).ReadAsync().ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException("Reading from characteristic timed out");
            }
            catch (OperationCanceledException taskEx)
            {
                throw new TimeoutException(taskEx.Message);
            }
        }
    }
}
