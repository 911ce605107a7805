/*
 * Simulates a BLE device for tests. It builds one MockBleService per service definition, connects
 * after a configurable delay, and lets test code raise the characteristic updates and
 * disconnections that BleConnection listens for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRen.Utils.Collections;

namespace ZalviRen.Foundation.BluetoothLE
{
	public class MockBleDevice : BleDeviceBase
	{
		/// <summary>
		/// Delay used by ConnectAsync; it is 0 by default, so connecting completes without a real
		/// wait.
		/// </summary>
		public int ConnectionDelayMs { get; set; }

		private Guid _id = Guid.NewGuid();
		private string _name = "Mock device";

		private ConnectionState _state;
		private Dictionary<Guid,MockBleService> _services;

		public MockBleDevice(IEnumerable<BleServiceDefinition> services,Guid id=default(Guid))
		{
			if(id!=default(Guid))
			{
				_id = id;
			}

			_services = new Dictionary<Guid,MockBleService>();
			foreach(var service in services)
			{
				// Keyed by definition Id, so a later definition with the same Id replaces the
				// earlier one.
				_services[service.Id] = new MockBleService(service,this);
			}
		}

		public MockBleService GetService(Guid id)
		{
			// Throws KeyNotFoundException for an id not given to the constructor.
			return _services[id];
		}

		public void NotifyReceivedOnCharacteristic(Guid id)
		{
			NotifyCharacteristicValueUpdated(id);
		}

		public override Guid Id {
			get { return _id; }
			set { _id = value; }
		}

		public override string Name {
			get { return _name; }
		}

		public override ConnectionState State {
			get { return _state; }
		}

		public override async Task ConnectAsync(CancellationToken cancellationToken)
		{
			// If the token cancels during the delay, Task.Delay throws, the state stays unchanged
			// and no Connected event is raised.
			await Task.Delay(ConnectionDelayMs,cancellationToken).ConfigureAwait(false);
			_state = ConnectionState.Connected;
			NotifyConnected();
		}

		public override Task<List<IBleService>> DiscoverServicesAsync(IEnumerable<Guid> serviceIds,CancellationToken cancelToken=default(CancellationToken))
		{
			// Ignores serviceIds and returns every service, as a new list on each call.
			return Task.FromResult(_services.Values.Select(s => (IBleService)s).ToList());
		}

		public void FakeDisconnection()
		{
			// Same effect as DisconnectAsync but synchronous, for simulating a drop that starts on
			// the device side.
			_state = ConnectionState.Disconnected;
			NotifyDisconnected();
		}

		public override async Task DisconnectAsync()
		{
			await Task.Delay(0).ConfigureAwait(false);
			_state = ConnectionState.Disconnected;
			NotifyDisconnected();
		}

		public override async Task<int> GetConnectedRssiAsync()
		{
			await Task.Delay(0).ConfigureAwait(false);
			return -55;
		}

		public override void Dispose()
		{
		}

		public override async Task<int> RequestMaxMtu()
		{
			await Task.Delay(0).ConfigureAwait(false);
			return 0;
		}

		public void SetDeviceName(string name)
		{
			_name = name;
		}

		/// <summary>
		/// Sets the advertisement data this device was last seen with.
		/// </summary>
		public void SetScanResponse(IList<BleAdvertisementValue> scanResponse)
		{
			ScanResponse = scanResponse;
		}

	}
}
