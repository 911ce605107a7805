using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using ZalviRen.Utils.Logging;

namespace ZalviRen.Foundation.BluetoothLE
{
	public abstract class BleDeviceBase : IDisposable
	{
		private int _rssi;

		/// <summary>
		/// Gets the ble device identifier.
		/// </summary>
		public abstract Guid Id { get; set; }

		/// <summary>
		/// Gets the name of the ble device.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// Gets the state.
		/// </summary>
		public abstract ConnectionState State { get; }

		/// <summary>
		/// Gets the datetime when this device was discovered (advertised).
		/// </summary>
		public DateTime DiscoveredDateTime { get; set; } = DateTime.Now;

		/// <summary>
		/// Gets the list of services on this device.
		/// </summary>
		public virtual IList<IBleService> Services { get; } = new List<IBleService>();

		/// <summary>
		/// Gets the list of advertised ble value (this device).
		/// </summary>
		public virtual IList<BleAdvertisementValue> ScanResponse { get; protected set; } = new List<BleAdvertisementValue>();

		/// <summary>
		/// Occurs when device is connected.
		/// </summary>
		public event EventHandler<BleDeviceConnectionEventArgs> Connected = delegate { };

		/// <summary>
		/// Occurs when device is disconnected.
		/// </summary>
		public event EventHandler<BleDeviceConnectionEventArgs> Disconnected = delegate { };

		/// <summary>
		/// Occurs when device characteristic value is updated.
		/// </summary>
		public event EventHandler<Guid> CharacteristicValueUpdated = delegate { };

		/// <summary>
		/// This is used for supporting Data Bindings that require INotifyPropertyChanged
		/// The events are raised indirectly using the NotifyPropertyChanged method.
		/// </summary>
		public virtual event PropertyChangedEventHandler PropertyChanged = delegate { };

		/// <summary>
		/// Device events start as empty delegates, so raising them without subscribers never throws
		/// a null reference exception.
		/// </summary>
		public abstract void Dispose();

		/// <summary>
		/// Connect to device without a timeout
		/// </summary>
		public Task ConnectAsync()
		{
			return ConnectAsync(CancellationToken.None);
		}

		/// <summary>
		/// Connect to the device until the cancellation token is signalled
		/// </summary>
		public abstract Task ConnectAsync(CancellationToken cancellationToken);

		/// <summary>
		/// Disconnect from device
		/// </summary>
		public abstract Task DisconnectAsync();

		/// <summary>
		/// Discovers the services on the ble device.
		/// </summary>
		public abstract Task<List<IBleService>> DiscoverServicesAsync(IEnumerable<Guid> serviceIds,CancellationToken cancelToken=default(CancellationToken));

		/// <summary>
		/// Gets the RSSI value from device
		/// </summary>
		public abstract Task<int> GetConnectedRssiAsync();

		/// <summary>
		/// Sends a request to remote device asking for maximum MTU size.
		/// default MTU is 23
		/// </summary>
		public abstract Task<int> RequestMaxMtu();

		/// <summary>
		/// Gets the RSSI value for currently discovered device
		/// </summary>
		public int Rssi
		{
			get{return _rssi;}
			set
			{
				_rssi = value;
				// Raises PropertyChanged on every set, even when the value is unchanged.
				NotifyPropertyChanged(nameof(Rssi));
			}
		}

		private static readonly ILog Log = LogProvider.For<BleDeviceBase>();

		#region NotifyEvents

		protected void NotifyConnected()
		{
			Connected(this,new BleDeviceConnectionEventArgs() { Device=this });
		}

		protected void NotifyDisconnected()
		{
			// BleConnection reacts to this by cancelling, marking itself Dead and disposing.
			Disconnected(this,new BleDeviceConnectionEventArgs() { Device=this });
		}

		protected void NotifyCharacteristicValueUpdated(Guid id)
		{
			CharacteristicValueUpdated(this,id);
		}

		protected void NotifyPropertyChanged([CallerMemberName]String propertyName = "")
		{
			PropertyChanged(this,new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		public override string ToString()
		{
			// Returns Name, which may be null depending on the implementation.
			return Name;
		}

	}
}
