/*
 * Drives one connection attempt to a BleDeviceBase. Connect moves State from Disconnected to
 * Connecting, hooks the device's Disconnected and CharacteristicValueUpdated events and arms a
 * timeout on a shared CancellationTokenSource. It then connects, discovers and validates the
 * defined services and characteristics, and turns on notifications and indications. Device value
 * updates are mapped back to a discovered characteristic and re-raised as Notified, while a device
 * disconnect cancels the token, marks the connection Dead and raises Disconnected once. Disconnect
 * and Dispose both end in the Dead state, so an instance connects at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Foundation.BluetoothLE
{
	public class BleConnection : IDisposable
	{
		private const int DefaultTimeoutMilliseconds = 10000;

		/// <summary>
		/// Fresh per instance and passed as the payload of Disconnected, so listeners can tell
		/// which connection ended.
		/// </summary>
		public readonly Guid Id = Guid.NewGuid();

		protected BleDeviceBase _bleDevice;
		/// <summary>
		/// Shared by the timeout, the external token in Connect(CancellationToken) and
		/// DisconnectedHandler; any of them cancelling stops the connect sequence at its next token
		/// check.
		/// </summary>
		protected CancellationTokenSource _cancelTokenSource;
		public List<IBleService> Services { get; private set; } = new List<IBleService>();

		protected IEnumerable<BleServiceDefinition> ServiceDefinitions { get; private set; }


		public ConnectionState State { get; protected set; }

		bool _eventsAttached;
		bool _sentDisconnectEvent;

		public event EventHandler<BleCharacteristicBase> Notified = delegate { };
		public event EventHandler<Guid> Disconnected = delegate { };

		public BleConnection(BleDeviceBase bleDevice,IEnumerable<BleServiceDefinition> services)
		{
			// The device must be idle when the connection is built; after that, Connect checks
			// only this object's own State.
			if(bleDevice.State != ConnectionState.Disconnected)
				throw new InvalidOperationException("Could not create new BleConnection; device already connected");

			_bleDevice = bleDevice;
			ServiceDefinitions = services;
			State = ConnectionState.Disconnected;

			_cancelTokenSource = new CancellationTokenSource();
			_eventsAttached = false;
		}

		public Task Connect()
		{
			return Connect(DefaultTimeoutMilliseconds);
		}

		public Task Connect(TimeSpan timeout)
		{
			// The cast drops fractions of a millisecond, so 2.5 s becomes 2500 and 0.4 ms becomes
			// 0.
			return Connect((int)timeout.TotalMilliseconds);
		}

		public async Task Connect(int millisecondsTimeout)
		{
			if(State != ConnectionState.Disconnected)
				throw new InvalidOperationException("Cannot start a BleConnection twice");

			// Set before the first await, so a call made after this one has started fails the
			// check above instead of starting a second attempt.
			State = ConnectionState.Connecting;

			AttachEvents();

			_cancelTokenSource.CancelAfter(millisecondsTimeout);

			try
			{
				await ConnectAsync(_cancelTokenSource.Token).ConfigureAwait(false);

				// connect was successful
				State = ConnectionState.Connected;
			}
			catch(OperationCanceledException)
			{
				// Cancellation here can come from the timeout, the external token or
				// DisconnectedHandler; in each case the attempt is torn down and reported as a
				// timeout failure.
				await Disconnect().ConfigureAwait(false);
				State = ConnectionState.Dead;
				throw new ConnectionFailureException("Could not establish a connection before timeout");
			}
			catch(Exception e) when (State == ConnectionState.Dead)
			{
				// Reached when a non-cancellation error arrives after DisconnectedHandler has
				// already marked this connection Dead; Disconnect is skipped because that handler
				// has already published and disposed.
				throw new ConnectionFailureException("Device disconnected before the connection was established",e);
			}
			catch(Exception)
			{
				// Other errors, including the ConnectionFailureException and
				// BleServiceInvalidGattException raised during setup, disconnect the device before
				// being rethrown unchanged.
				await Disconnect().ConfigureAwait(false);
				throw;
			}
		}

		public Task Connect(CancellationToken cancelToken, int millisecondsTimeout = DefaultTimeoutMilliseconds) //use millisecondsTimeout so we don't accidentally overlap with TimeSpan extension method Connect(TimeSpan timeout)
		{
			// Links the caller's token into the internal source, so either the caller or the
			// timeout can cancel the attempt.
			cancelToken.Register(() => { _cancelTokenSource.Cancel(); });
			return Connect(millisecondsTimeout);
		}

		#region state / notification



		private async Task ConnectAsync(CancellationToken cancelToken)
		{

			cancelToken.ThrowIfCancellationRequested();

			try
			{
				Log.Info($"{DateTime.Now}:  Connecting to BLE...");
				await ConnectToBle(cancelToken).ConfigureAwait(false);
			}
			catch(ArgumentNullException e)
			{
				throw new ConnectionFailureException("Could not establish a connection. Identifier is null.",e);
			}

			//connect does not establish services; do so now
			if(_bleDevice.State == ConnectionState.Connected)
			{
				// Service discovery runs only if the device itself reports Connected after
				// ConnectToBle returns; otherwise the attempt fails here without touching
				// services.
				Log.Info($"{DateTime.Now}:  Establishing notifications...");
				await EstablishServiceListAsync(cancelToken).ConfigureAwait(false);
				Log.Info($"{DateTime.Now}:  Connection established.");
			}
			else
			{
				Log.Info($"{DateTime.Now}:  Device is not connected: no point attempting to establish notifications...");
				throw new ConnectionFailureException("Could not establish a connection. Device is not connected.");
			}
		}

		public async Task Disconnect()
		{
			// Dispose and DisconnectedHandler both set Dead, so a second Disconnect, or one made
			// after the device dropped, does nothing.
			if(State == ConnectionState.Dead)
				return;

			try
			{
				Log.Info($"{DateTime.Now}:  Disconnecting from BLE...");

				// The device call is skipped when it is already Disconnected or Dead, but the
				// event and disposal in finally still run.
				if(_bleDevice != null && _bleDevice.State != ConnectionState.Disconnected && _bleDevice.State != ConnectionState.Dead)
				{
					State = ConnectionState.Disconnecting;
					await _bleDevice.DisconnectAsync().ConfigureAwait(false);
				}
			}
			finally
			{
				// The finally runs even if DisconnectAsync throws. When the device raises
				// Disconnected during DisconnectAsync, as MockBleDevice does, DisconnectedHandler
				// has already published and disposed by now, so the flag suppresses a second
				// event.
				PublishDisconnect();
				Dispose();
				Log.Info($"{DateTime.Now}:  Disconnection completed.");
			}
		}

		private void PublishDisconnect()
		{
			if(_sentDisconnectEvent)
				return;
			_sentDisconnectEvent = true;
			Disconnected(this,Id);
		}


		/// <summary>
		/// Attempts connection to platform Ble at the current state of this
		/// connection; cannot do this twice in the same connection concurrently
		/// </summary>
		private async Task ConnectToBle(CancellationToken cancelToken)
		{
			await _bleDevice.ConnectAsync(cancelToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Attempts setup of services, then characteristics, then notifications
		/// cannot do this multiple times concurrently
		/// </summary>
		private async Task EstablishServiceListAsync(CancellationToken cancelToken)
		{

			cancelToken.ThrowIfCancellationRequested();

			// The order is services, then notifications, then indications, because the later steps
			// iterate Services and need it filled first; the token is checked between steps so
			// cancellation stops setup early.
			Services.AddRange(await EstablishServiceAsync(ServiceDefinitions,cancelToken).ConfigureAwait(false));

			cancelToken.ThrowIfCancellationRequested();

			await EstablishNotificationsAsync(cancelToken).ConfigureAwait(false);

			cancelToken.ThrowIfCancellationRequested();

			await EstablishIndicationsAsync(cancelToken).ConfigureAwait(false);

		}

		private async Task<List<IBleService>> EstablishServiceAsync(IEnumerable<BleServiceDefinition> serviceDefinitions,CancellationToken cancelToken=default(CancellationToken))
		{
			// get list of services we need to find, that we didn't already find
			var serviceIdList = new List<Guid>();
			// Only ids not already in the device's list are requested, so for definitions A and B
			// with A already known, discovery is asked for B alone.
			foreach(var serviceId in serviceDefinitions.Select(d => d.Id))
			{
				var serviceExists = _bleDevice.Services.Any(s => s.Id == serviceId);
				if(!serviceExists)
				{
					serviceIdList.Add(serviceId);
				}
			}

			// get services from remote device
			if(serviceIdList.Any())
			{
				var serviceList = await _bleDevice.DiscoverServicesAsync(serviceIdList,cancelToken).ConfigureAwait(false);
				foreach(var s in serviceList)
				{
					_bleDevice.Services.Add(s);
				}
			}

			// this is a natural check
			// service definitions cannot be added "on the fly" to the ble device
			foreach(var serviceDefinition in serviceDefinitions)
			{
				if(!_bleDevice.Services.Any(s => s.Id==serviceDefinition.Id))
					throw new BleServiceInvalidGattException($"Service {serviceDefinition.Id} not found");
			}

			// get characteristics from each service we are interested in
			foreach(var service in _bleDevice.Services)
			{
				BleServiceDefinition serviceDefinition = serviceDefinitions.FirstOrDefault(sd => sd.Id == service.Id);
				if(serviceDefinition != null)
				{
					await service.DiscoverCharacteristicsAsync(cancelToken).ConfigureAwait(false);

					// Only non-optional characteristics are checked; an optional one may be absent
					// or lack properties without failing.
					foreach(var characteristicDefinition in serviceDefinition.Characteristics.Where(c => !c.IsOptional))
					{
						BleCharacteristicBase characteristic = service.Characteristics.FirstOrDefault(cd => cd.Id == characteristicDefinition.Id);
						if(characteristic != null)
						{
							if(characteristic.Id == characteristicDefinition.Id)
							{
								// A present characteristic fails when its definition requires
								// notify, read or write and its Properties flags lack it; either
								// Write or WriteWithoutResponse satisfies write.
								if(characteristicDefinition.RequiresNotify() && !characteristic.CanNotify)
								{
									throw new BleServiceInvalidGattException($"Characteristic {characteristicDefinition.Id} missing notify property");
								}
								if(characteristicDefinition.RequiresRead() && !characteristic.CanRead)
								{
									throw new BleServiceInvalidGattException($"Characteristic {characteristicDefinition.Id} missing read property");
								}
								if(characteristicDefinition.RequiresWrite() && !characteristic.CanWrite)
								{
									throw new BleServiceInvalidGattException($"Characteristic {characteristicDefinition.Id} missing write property");
								}
							}
						}
						else
						{
							Log.Error($"Required characteristic {characteristicDefinition.Id} not found");
							throw new BleServiceInvalidGattException($"Required characteristic {characteristicDefinition.Id} not found");
						}
					}
				}
			}

			return _bleDevice.Services.ToList();
		}

		private async Task EstablishNotificationsAsync(CancellationToken cancelToken=default(CancellationToken))
		{
			// Covers every notifiable characteristic in Services, defined or not; a characteristic
			// with both Notify and Indicate gets both subscriptions.
			foreach(var service in Services)
			{
				foreach(var characteristic in service.Characteristics.Where(c => c.CanNotify))
				{
					await characteristic.StartNotificationsAsync(cancelToken).ConfigureAwait(false);
				}
			}
		}

		private async Task EstablishIndicationsAsync(CancellationToken cancelToken=default(CancellationToken))
		{
			foreach(var service in Services)
			{
				foreach(var characteristic in service.Characteristics.Where(c => c.CanIndicate))
				{
					await characteristic.StartIndicationsAsync(cancelToken).ConfigureAwait(false);
				}
			}
		}

		public bool CharacteristicRegistered(Guid characteristicId)
		{
			// Looks only at the definitions, not at what discovery found, so an id can be
			// registered yet still be absent from Services.
			foreach(var cd in ServiceDefinitions)
			{
				if(cd.Characteristics.Any(ch => ch.Id == characteristicId))
					return true;
			}
			return false;
		}

		public bool CharacteristicRegistered(Guid serviceId,Guid characteristicId)
		{
			foreach(var cd in ServiceDefinitions)
			{
				if(cd.Id != serviceId)
					continue;
				if(cd.Characteristics.Any(c => c.Id == characteristicId))
					return true;
			}
			return false;
		}

		public BleCharacteristicBase GetCharacteristic(Guid characteristicId)
		{
			// There are two failure cases: an id outside the definitions throws
			// InvalidOperationException, while a defined but undiscovered one falls through to
			// BleCharacteristicNotFoundException.
			if(!CharacteristicRegistered(characteristicId))
				throw new InvalidOperationException("Characteristic unregistered for this connection");

			var id = characteristicId; //linq lambda captures
			foreach(var s in Services)
			{
				var c = s.Characteristics.FirstOrDefault(cd => cd.Id == id);
				if(c != null)
					return c;
			}

			throw new BleCharacteristicNotFoundException("Characteristic " + characteristicId + " received an event but did not exist in the connection");
		}

		#endregion

		public async Task<int> GetConnectedRSSI()
		{
			return await _bleDevice.GetConnectedRssiAsync().ConfigureAwait(false);
		}

		private readonly object _eventRemovalLock = new object();

		private void AttachEvents()
		{
			// The lock and flag make attaching and removing idempotent and keep the two from
			// interleaving, so the handlers are never subscribed twice.
			lock(_eventRemovalLock)
			{
				if(_eventsAttached)
					return;

				_bleDevice.Disconnected += DisconnectedHandler;
				_bleDevice.CharacteristicValueUpdated += CharacteristicValueUpdatedHandler;
				_eventsAttached = true;
			}
		}

		private void RemoveEvents()
		{
			lock(_eventRemovalLock)
			{
				if(!_eventsAttached)
					return;

				_bleDevice.Disconnected -= DisconnectedHandler;
				_bleDevice.CharacteristicValueUpdated -= CharacteristicValueUpdatedHandler;
				_eventsAttached = false;
			}
		}

		private void DisconnectedHandler(object sender,BleDeviceConnectionEventArgs e)
		{
			// Cancelling first makes an in-progress Connect stop at its next token check; Dead
			// then sends Connect into its filtered catch and makes any later Disconnect return
			// early.
			_cancelTokenSource.Cancel();
			State= ConnectionState.Dead;
			PublishDisconnect();
			Dispose();
		}

		private void CharacteristicValueUpdatedHandler(object sender,Guid id)
		{
			try
			{
				// Both lookup failures are logged and swallowed, so an update for an unknown id
				// does not throw back into the device's event raise.
				BleCharacteristicBase c = GetCharacteristic(id);
				Notified(this,c);

			}
			catch(InvalidOperationException e)
			{
				Log.Error(e.Message);
			}
			catch(BleCharacteristicNotFoundException e)
			{
				Log.Error(e.Message);
			}
		}

		#region DISPOSE

		//ideally there would be a finalizer
		public void Dispose()
		{
			RemoveEvents();
			
			// clean up event listeners
			Disconnected = delegate { };
			// Listeners are replaced with no-op delegates, so they are released and later raises
			// need no null check.
			Notified = delegate { };

			// Dead blocks reuse of this instance. Clearing the device's service list below forces
			// the next connection on this device to rediscover, since EstablishServiceAsync skips
			// ids already listed.
			State = ConnectionState.Dead;

			// remove services and characteristics
			if(_bleDevice!=null)
				_bleDevice.Services.Clear();

			foreach(IBleService s in Services)
			{
				s.Dispose();
			}

			_bleDevice = null;
		}

		#endregion

		private static readonly ILog Log = LogProvider.For<BleConnection>();

	}
}
