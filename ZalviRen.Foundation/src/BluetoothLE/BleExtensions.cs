/*
 * Adds helpers on top of the BLE adapter, service and device types: a scan with an optional
 * timeout, and lookups of a characteristic or service by id. Each lookup runs discovery only when
 * the cached list has no entry with that id. A lookup returns null when that id is still absent
 * after discovery. BleStream uses these lookups to resolve its service and characteristics.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Foundation.BluetoothLE
{
	public static class BleAdapterExtensions
	{
		public static Task ScanForDevicesAsync(this IBleAdapter adapter, int scanTimeoutMilliseconds = 0)
		{
			var cts = new CancellationTokenSource();
			// A timeout of zero or less never cancels the token, so no time limit is set here.
			if (scanTimeoutMilliseconds > 0)
			{
				cts.CancelAfter(scanTimeoutMilliseconds);
			}

			return adapter.ScanForDevicesAsync(Guid.Empty, cts.Token);
		}
	}

	public static class BleServiceExtensions
	{
		public static async Task<BleCharacteristicBase> GetCharacteristicAsync(this IBleService service, Guid id)
		{
			return await GetCharacteristicAsync(service, id, CancellationToken.None).ConfigureAwait(false);
		}

		public static async Task<BleCharacteristicBase> GetCharacteristicAsync(this IBleService service, Guid id, CancellationToken ct)
		{
			// All is true on an empty list, so a service with no cached characteristics always
			// runs discovery.
			if (service.Characteristics.All(c => c.Id != id))
			{
				await service.DiscoverCharacteristicsAsync(ct).ConfigureAwait(false);
			}

			return service.Characteristics.FirstOrDefault(c => c.Id == id);
		}
	}

	public static class BleDeviceExtensions
	{
		/// <summary>
		/// Returns the device's service with this id, discovering it first when the device does
		/// not know it yet; null if the device has no such service.
		/// </summary>
		public static async Task<IBleService> GetServiceAsync(this BleDeviceBase device, Guid id)
		{
			if (device.Services.All(s => s.Id != id))
			{
				var discovered = await device.DiscoverServicesAsync(new[] { id }).ConfigureAwait(false);
				// A discovered service is added only if its id is not already listed, so repeated
				// lookups add no duplicates.
				foreach (var service in discovered.Where(d => device.Services.All(s => s.Id != d.Id)))
				{
					device.Services.Add(service);
				}
			}

			return device.Services.FirstOrDefault(s => s.Id == id);
		}
	}

}
