using System;
using ZalviRen.Utils.Logging;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Threading;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// Client for the configuration service: handshakes with the passcode, then sends actions,
    /// firmware data and curtsy writes.
    /// </summary>
    public class WrcJalrotraConfigClient : IBleClient
    {
        protected BleDeviceBase _bleDevice;

        /// <summary>
        /// The configuration device passcode
        /// </summary>
        private readonly byte[] _configurationPasscode;

        /// <summary>
        /// The size of the passcode in bytes. This will be used for verification only supports the value 4 at this time.
        /// </summary>
        private const int PasscodeSizeInBytes = 4;

        /// <summary>
        /// Maximum passcode value
        /// </summary>
        private const uint MaxPasscodeValue = 999999;

        private static readonly ILog Log = LogProvider.For<WrcJalrotraConfigClient>();

        /// <summary>
        /// Event called when connected and performing handshake.
        /// </summary>
        public AutoResettingFuture<bool> AuthenticationFuture;

        private CancellationTokenSource _curtsyTokenSource;
        private bool _isCurtsyingPaused;
        private bool _curtsyCompleted;

        public bool IsCurtsying { get; private set; }

        public event Action<ConnectionState> ConnectionStateChanged;

        private WrcJalrotraConfigDeviceLink _btLink;

        /// <summary>
        /// Created on first use and kept for the client's lifetime, so the device passed to the
        /// constructor is the one it wraps.
        /// </summary>
        public WrcJalrotraConfigDeviceLink BtLink
        {
            get
            {
                if (_btLink == null)
                {
                    _btLink = InitBleAdapter(_bleDevice);
                    _btLink.CommunicationStateChanged += OnCommunicationStateChanged;
                }
                return _btLink;
            }
        }

        public WrcJalrotraConfigDeviceLink InitBleAdapter(BleDeviceBase device)
        {
            return new WrcJalrotraConfigDeviceLink(device);
        }

        /// <summary>
        /// Constructs a configuration device client using the specified parameters.
        /// </summary>
        /// <param name="device">Device.</param>
        /// <param name="configurationPasscode">Configuration passcode.</param>
        public WrcJalrotraConfigClient(BleDeviceBase device, byte[] configurationPasscode)
        {
            // A null passcode throws NullReferenceException here rather than ArgumentException.
            if (configurationPasscode.Length != PasscodeSizeInBytes)
            {
                throw new ArgumentException(string.Format("Passcode must be {0} in length", PasscodeSizeInBytes));
            }

            // BitConverter reads the four bytes in machine byte order, so the range check depends
            // on platform endianness; values above 999999 are rejected.
            if (BitConverter.ToUInt32(configurationPasscode, 0) > MaxPasscodeValue)
            {
                throw new ArgumentOutOfRangeException("Passcode greater than maximum allowed");
            }

            _bleDevice = device;
            _configurationPasscode = configurationPasscode;
        }

        /// <summary>
        /// Sends a WRC Jalrotra Config Action.
        /// </summary>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> object representing the asynchronous operation.</returns>
        /// <param name="action">Action.</param>
        public async Task SendWrcJalrotraConfigAction(Actions action)
        {
            var payload = new[] {(byte) action};
            await BtLink.JalrotraConfigWrite(WrcJalrotraConfigDeviceLink.JalrotraConfigServiceId, WrcJalrotraConfigDeviceLink.OtaActionCharacteristicId, payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts a new Bluetooth mesh network.
        /// </summary>
        public async Task StartNewNetwork()
        {
            var payload = new byte[1];
            await BtLink.JalrotraConfigWrite(WrcJalrotraConfigDeviceLink.JalrotraConfigServiceId, WrcJalrotraConfigDeviceLink.StartNewNetwork, payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Restores the received WRC Mesh devices manufacturing default.
        /// </summary>
        public async Task RestoreManufacturingDefaults()
        {
            var payload = new byte[1];
            await BtLink.JalrotraConfigWrite(WrcJalrotraConfigDeviceLink.JalrotraConfigServiceId, WrcJalrotraConfigDeviceLink.RestoreManufacturing, payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the configuration passcode.
        /// </summary>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> object representing the asynchronous operation.</returns>
        /// <param name="configurationPasscode">Configuration passcode.</param>
        public async Task SetConfigurationPasscode(byte[] configurationPasscode)
        {
            await BtLink.JalrotraConfigWrite(
                WrcJalrotraConfigDeviceLink.JalrotraConfigServiceId,
                WrcJalrotraConfigDeviceLink.ConfigurationDevicePassCode,
                configurationPasscode).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the WRC Jalrotra Config raw data.
        /// </summary>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> object representing the asynchronous operation.</returns>
        /// <param name="offset">Offset into the incoming flash image designated for where the bytes
        /// are supposed to be written.</param>
        /// <param name="rawData">Raw data.</param>
        public async Task SendWrcJalrotraConfigRawData(int offset, byte[] rawData)
        {
            // The payload is padded up to this size when shorter, so every raw-data write is at
            // least 20 bytes.
            const int SmallestMtuSize = 20; // Default minimum GATT MTU size.
            const int MaxPacketSize = 251;

            // Four bytes are reserved at the front for the offset, so rawData can be at most 247
            // bytes; a 248-byte chunk gives 252 and throws.
            var totalLength = rawData.Length + sizeof(int);
            if (totalLength > MaxPacketSize)
            {
                throw new OverflowException($"Payload size ({totalLength}) too large for a single packet {MaxPacketSize}");
            }

            var payload = new byte[totalLength];
            rawData.CopyTo(payload, sizeof(int));
            // The offset goes in little-endian: offset 0x00012345 is written as 45 23 01 00 ahead
            // of the data.
            payload[0] = (byte) offset;
            payload[1] = (byte) (offset >> 8);
            payload[2] = (byte) (offset >> 16);
            payload[3] = (byte) (offset >> 24);

            // Passed as a separate size so a 10-byte payload is written with size 20 while a
            // 100-byte payload keeps 100.
            var size = payload.Length < SmallestMtuSize ? SmallestMtuSize : payload.Length;
            await BtLink.JalrotraConfigWriteWithoutResponse(WrcJalrotraConfigDeviceLink.OtaRawDataCharacteristicId, payload, size).ConfigureAwait(false);
        }

        /// <summary>
        /// Performs a curtsy at the specified interval until canceled.
        /// </summary>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> object representing the asynchronous operation.</returns>
        /// <param name="curtsyInterval">The curtsy iterval.</param>
        public async Task CurtsyUntilCanceled(TimeSpan curtsyInterval)
        {
            var payload = new byte[]
            {
                1
            };

            var lastCurtsy = DateTime.Now;
            IsCurtsying = true;
            // Starting a second curtsy replaces the source without disposing the first, so
            // CancelCurtsy then cancels only the newest loop.
            _curtsyTokenSource = new CancellationTokenSource();
            var token = _curtsyTokenSource.Token;
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    var now = DateTime.Now;
                    // The first write happens only after one full interval has passed, and never
                    // while paused, yet the loop keeps polling every 100 ms.
                    if (now - lastCurtsy > curtsyInterval && !_isCurtsyingPaused)
                    {
                        lastCurtsy = now;
                        await BtLink.JalrotraConfigWrite(WrcJalrotraConfigDeviceLink.JalrotraConfigServiceId, WrcJalrotraConfigDeviceLink.Curtsy, payload).ConfigureAwait(false);
                    }

                    // Set on every pass, paused or not, so StopCurtsyAndStayConnected can see that
                    // the loop has gone round at least once since it cleared the flag.
                    _curtsyCompleted = true;
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                Log.Info("Curtsy canceled successfully");
            }
            catch (Exception ex)
            {
                Log.Error($"Exception during group device curtsy: {ex}");
            }
            finally
            {
                // Runs on cancel, error or any exit, so IsCurtsying is false and the pause is
                // lifted before the next curtsy starts.
                ResetCurtsy();
            }
        }

        /// <summary>
        /// Cancel the active curtsy task.
        /// </summary>
        public void CancelCurtsy()
        {
            // Without a running curtsy there is no source, and the call does nothing.
            if (_curtsyTokenSource != null)
            {
                _curtsyTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Stops the curtsy and stay connected.
        /// </summary>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> object representing the asynchronous operation.</returns>
        public async Task StopCurtsyAndStayConnected()
        {
            // Clearing the flag after pausing means the wait ends only once the loop has passed
            // the pause check, so no curtsy write is still in flight.
            _isCurtsyingPaused = true;
            _curtsyCompleted = false;
            // Also ends if the loop is no longer running, so calling this with no curtsy active
            // returns at once.
            while(!_curtsyCompleted && IsCurtsying)
            {
                await Task.Delay(50).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Resets member parameters.
        /// </summary>
        public void ResetCurtsy()
        {
            IsCurtsying = false;
            if (_curtsyTokenSource != null)
            {
                _curtsyTokenSource.Dispose();
            }
            _curtsyTokenSource = null;
            _isCurtsyingPaused = false;
        }

        /// <summary>
        /// Waits for a response from the device.
        /// </summary>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> object representing the asynchronous operation.</returns>
        public async Task<WrcJalrotraConfigDeviceResponse> WaitForResponse(int millisecondsDelay = 1000)
        {
            // A null result from the link is reported as a Timeout acknowledgement, so callers
            // never get null.
            return await BtLink.WaitForResponse(millisecondsDelay).ConfigureAwait(false) ?? new WrcJalrotraConfigDeviceResponse(DeviceAcks.Timeout);
        }

        /// <summary>
        /// Raised by the link; on connect it runs the handshake and hands the result to a waiting
        /// ConnectAsync, if there is one.
        /// </summary>
        protected async void OnCommunicationStateChanged(bool canCommunicate)
        {
            if (canCommunicate)
            {
                // SecureConnected is raised before the handshake has run; Connected only follows
                // in ConnectAsync once it succeeds.
                ConnectionStateChanged?.Invoke(ConnectionState.SecureConnected);

                bool success = await PostConnectAsync().ConfigureAwait(false);

                // Null outside ConnectAsync, so a reconnect that happens on its own still runs the
                // handshake but signals nobody.
                if (AuthenticationFuture != null)
                {
                    AuthenticationFuture.SignalEvent(success);
                }
            }
            else
            {
                PostDisconnectAsync();
                ConnectionStateChanged?.Invoke(ConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// Connects to the device and performs the security handshake.
        /// </summary>
        public async Task ConnectAsync()
        {
            ConnectionStateChanged?.Invoke(ConnectionState.Connecting);
            // The link is lazily created on first access, which also subscribes to its state
            // changes.
            BtLink.ResetDevice(_bleDevice);

            AuthenticationFuture = new AutoResettingFuture<bool>();
            // The wait is armed before Connect so a handshake that finishes during Connect is not
            // missed.
            var expectEventTask = AuthenticationFuture.ExpectEvent();

            await BtLink.Connect().ConfigureAwait(false);
            var success = await expectEventTask.ConfigureAwait(false);

            AuthenticationFuture = null;

            if (success)
            {
                ConnectionStateChanged?.Invoke(ConnectionState.Connected);
                Log.Info("Connected to WRC Jalrotra Config GATT");

                // Asked only after the handshake succeeds; a result of 0 or less is just not
                // logged.
                var mtuSize = await _bleDevice.RequestMaxMtu().ConfigureAwait(false);
                if (mtuSize > 0)
                {
                    Log.Info($"Android Mtu Size {mtuSize}");
                }
            }
            else
            {
                // Disconnect.
                await DisconnectAsync().ConfigureAwait(false);
                Log.Error("WRC Jalrotra Config GATT Security handshake failed");
                throw new BleConnectionFailureException("Security handshake failed.");
            }
        }

        /// <summary>
        /// Disconnects the device.
        /// </summary>
        /// <returns>The <see cref="T:System.Threading.Tasks.Task"/> object representing the asynchronous operation.</returns>
        public async Task DisconnectAsync()
        {
            ConnectionStateChanged?.Invoke(ConnectionState.Disconnecting);
            await BtLink.Disconnect().ConfigureAwait(false);
            // A short pause after Disconnect before Disconnected is reported.
            await Task.Delay(100).ConfigureAwait(false);
            ConnectionStateChanged?.Invoke(ConnectionState.Disconnected);
        }

        private async Task<bool> PostConnectAsync()
        {
            bool succeeded = false;
            try
            {
                // Ecdh Handshake must complete within 1.5s
                CancellationTokenSource cts = new CancellationTokenSource(1500);
                // Any exception from the handshake is logged and turned into false.
                succeeded = await BtLink.PerformHandshake(_configurationPasscode, cts.Token).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                Log.Error("ECDH Handshake timed out");
            }
            catch (BleCharacteristicNotFoundException)
            {
                Log.Error("ECDH Handshake missing characteristic");
            }
            catch (Exception ex)
            {
                Log.Error($"ECDH Handshake failed: {ex}");
            }
            return succeeded;
        }

        /// <summary>
        /// Runs synchronously despite its name; it clears the handshake state so the next
        /// connection performs a fresh one.
        /// </summary>
        public void PostDisconnectAsync()
        {
            BtLink.ResetHandshake();
        }
    }

    public class BleConnectionFailureException : Exception
    {
        public BleConnectionFailureException()
        {
        }

        public BleConnectionFailureException(string message) : base(message)
        {
        }

        public BleConnectionFailureException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
