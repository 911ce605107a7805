/*
 * Looks up and deletes device records for one site, converting each stored device entity to the
 * application device type. Every lookup first searches the in-memory cached collection by network
 * address or group, and only on a miss queries the remote mobile-service table filtered by SiteId.
 * SiteId should therefore be set before any call that can reach the table.
 */
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using Microsoft.WindowsAzure.MobileServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DeviceApp = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;
using DeviceTbl = ZalviRen.Redbox.Application.Models.EntityTypes.Device;

namespace ZalviRen.Redbox.Application.Models
{
	public class DevicesTable : EntityTable<DeviceTbl, DeviceApp>
	{
		//necessary to find multiple devices per the same address, e.g. 000000000001 sensor rf and sensor bt versions of RNST units
		public string SiteId;

		public DevicesTable(MobileServiceClient client) : base(client) { }

		public async Task<DeviceApp> ByNetworkAddress(NetworkAddress address)
		{
			// Reserved default addresses never match a device, so null is returned without
			// touching the cache or the table.
			if (address == NetworkAddress.RedboxDefaultId || address == NetworkAddress.Default)
			{
				return null;
			}

			string strAddr = address.ToString();

			// The cache is matched on address alone, not on SiteId.
			DeviceTbl cachedObject = CachedCollection.FirstOrDefault(d => d.NetworkAddress == strAddr);

			if (cachedObject != null)
			{
				return cachedObject.ToAppType();
			}

			var objects = await Table.ReadAsync(Table.Where(d => d.SiteCloudId == SiteId && d.NetworkAddress == strAddr)).ConfigureAwait(false);

			if (objects.Count() == 0)
			{
				return null;
			}
			else
			{
				// If several rows in the site share the address, the first one returned wins.
				return objects.First().ToAppType();
			}
		}

		//addresses should come from 1 site only
		public async Task<List<DeviceApp>> ByNetworkAddresses(IEnumerable<NetworkAddress> addresses)
		{
			// Each cache hit removes its address from this list, so for addresses A and B with
			// only A cached, the remote pass adds just B.
			var addressesRemaining = addresses.Select(addr => addr.ToString()).ToList();

			var fetchedDevices = new List<DeviceApp>();

			foreach (var device in CachedCollection)
			{
				int idx = addressesRemaining.IndexOf(device.NetworkAddress);
				if (idx != -1)
				{
					fetchedDevices.Add(device.ToAppType());
					addressesRemaining.RemoveAt(idx);
				}
			}

			if (addressesRemaining.Count == 0)
			{
				return fetchedDevices;
			}

			// This reads every device of the site and filters by address locally.
			var retreivedDevices = await Table.ReadAsync(Table.Where(d => d.SiteCloudId == SiteId));

			foreach (var device in retreivedDevices)
			{
				if (addressesRemaining.Contains(device.NetworkAddress))
				{
					fetchedDevices.Add(device.ToAppType());
				}
			}

			return fetchedDevices;
		}

		public async Task<List<DeviceApp>> ReadGroupAsync(string groupKey)
		{
			//optimization - if entire cache contains groupKey
			if (CachedCollection.Count > 0 && CachedCollection.All(d => d.GroupCloudId == groupKey))
			{
				return CachedCollection.Select(d => d.ToAppType()).ToList();
			}

			var objects = await Table.ReadAsync(
				Table.Where(
					   d => d.SiteCloudId == SiteId
					&& d.GroupCloudId == groupKey));

			var devices = objects.Select(d => d.ToAppType()).ToList();
			return devices;
		}

		public async Task DeleteByNetworkAddress(NetworkAddress address)
		{
			// In mock-only mode nothing is deleted.
			if(address == NetworkAddress.RedboxDefaultId || MockOnly)
			{
				return;
			}

			string strAddr = address.ToString();

			DeviceTbl cachedObject = CachedCollection.FirstOrDefault(d => d.NetworkAddress == strAddr);

			// A cache miss falls back to the site-filtered remote query, and no match there means
			// there is nothing to delete.
			if (cachedObject == null)
			{
				var objects = await Table.ReadAsync(Table.Where(d => d.SiteCloudId == SiteId && d.NetworkAddress == strAddr)).ConfigureAwait(false);

				if (objects.Count() == 0)
				{
					return;
				}

				cachedObject = objects.First();
			}

			if (cachedObject != null)
			{
				await Table.DeleteAsync(cachedObject).ConfigureAwait(false);
			}
		}

	}

}
