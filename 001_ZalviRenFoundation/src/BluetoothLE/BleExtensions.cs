using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Foundation.BluetoothLE
{
	public static class BleAdapterExtensions
	{
		/// <summary>
		/// A timeout of 0 or less never cancels, so the scan runs until the adapter stops it.
		/// </summary>
		public static Task ScanForDevicesAsync(this IBleAdapter adapter, int scanTimeoutMilliseconds = 0)
		{
			var cts = new CancellationTokenSource();
			if (scanTimeoutMilliseconds > 0)
			{
				cts.CancelAfter(scanTimeoutMilliseconds);
			}

			// Guid.Empty is passed as the service filter.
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
			// Discovery runs only when the id is not among the known characteristics, so repeat
			// lookups skip it.
			if (service.Characteristics.All(c => c.Id != id))
			{
				await service.DiscoverCharacteristicsAsync(ct).ConfigureAwait(false);
			}

			// Returns null if the id is still absent after discovery.
			return service.Characteristics.FirstOrDefault(c => c.Id == id);
		}
	}

}
