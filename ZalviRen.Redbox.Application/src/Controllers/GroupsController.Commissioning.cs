/*
 * Commissions and decommissions the devices of one group over Bluetooth. BasicCommission connects
 * to the group master or to a grouped line-powered device. When every device supports
 * nLaApiVersion 7 or later, it pings each device and runs a repeater search for the ones that do
 * not answer. It then writes the group table and marks devices commissioned; for networked groups
 * it also pushes battery device data to the edge device. The decommissioning helpers build a
 * DecommissioningSuccessTable from the device's group table, factory-reset fixtures through the
 * group master, reset battery devices one type at a time, and delete the battery devices whose
 * reset succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Redbox;
using ZalviRen.Redbox.Application.Helpers;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Utils;
using ZalviRen.Utils.Threading;
using ZalviRen.Utils.Logging;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.Utils.Collections;
using ZalviRen.Utils.Bits;

namespace ZalviRen.Redbox.Application.Controllers
{
	public partial class GroupsController : BaseController
	{
		/// <summary>
		/// Progress for the whole run goes through the _viewModel field, which is disposed when the
		/// using block ends. The failure callback of the BLE connection relies on that same field.
		/// </summary>
		public async Task BasicCommission(string groupKey, bool connectToGroupMonitor, string intentForTryAnyDevice)
		{
			AppAnalytics.TrackEvent(new Dictionary<string, string>
			{
				["groupKey"] = groupKey,
				["connectToGroupMonitor"] = connectToGroupMonitor.ToString(),
				["intentForTryAnyDevice"] = intentForTryAnyDevice
			}, "BasicCommission");

			SettingsChanged += NotifySettingsChanged;

			// The "uploadToEdgeDevice" step is only listed when the group is networked and has at
			// least one battery-powered device.
			var progressList = new Dictionary<string, bool>
			{
				["deviceProgression"] = false,
				["writeGroupTable"] = false,
			};

			// Snapshot keyed by CloudId, taken before rediscovery. ToDictionary throws if two
			// devices share a CloudId.
			var groupDevices = Models.Devices.ToDictionary(d => d.CloudId);
			var groupMonitorAddress = GetGroupMonitorAddress(groupKey);
			// Standard network mode is only requested when the device at the group monitor address
			// has the Repeater capability.
			var hasNetworkMode = groupDevices.Any(gd => gd.Value.HasCapability(CapabilityType.Repeater) && gd.Value.NetworkAddress == groupMonitorAddress);
			var group = Models.Groups.ById(groupKey);
			var anyBattery = groupDevices.Values.Where(d => !d.IsLinePowered).Count() > 0;
			var groupId = group.GroupId;
			if (group.IsNetworked && anyBattery)
			{
				progressList.Add("uploadToEdgeDevice", true);
			}

			using (_viewModel = new GenericProgressViewModel(progressList, "groupDevices:groupReWriteGroupTableProgress", groupKey))
			{
				// Every listed step is started up front, so all of them show as in progress while
				// the endpoint is being found.
				foreach (var key in progressList.Keys)
				{
					_viewModel.Start(key);
				}

				await RediscoverDeviceConfigurationIfChanged(groupKey).ConfigureAwait(false);

				// When any line-powered device is already commissioned, no notify address is
				// passed; otherwise the group monitor address is passed to WaitForGroupMaster.
				var notifyAddress = Models.Devices.Any(d => d.IsLinePowered && d.IsCommissioned) ? null : groupMonitorAddress;
				RedboxDevice endpoint;
				if (connectToGroupMonitor)
				{
					endpoint = await WaitForGroupMaster(groupKey, false, notifyAddress, connectToGroupMonitor, intentForTryAnyDevice).ConfigureAwait(false);
				}
				else
				{
					endpoint = await WaitForGroupedLinePoweredDevice(groupKey).ConfigureAwait(false);
				}

				// Without an endpoint the method returns and leaves the started steps unfinished.
				if (endpoint == null) { return; }
				await Ble.WithConnectionTo(endpoint, async client =>
				{
					_viewModel.Start("writeGroupTable");
					if (hasNetworkMode)
					{
						await client.SetNetworkMode(RedboxNetworkMode.Standard).ConfigureAwait(false);
					}

					// Build list of devices in order of proximity from GM
					var orderedDevices = Models.Devices.ToList().DevicesSortedByDistanceFromAddress(groupMonitorAddress);

					// Use a ranging mechanism for our devices was introduced in LuxaAP v7 (nLaAPiVersion == 7)
					if (orderedDevices.All(d => (int)d.nLaApiVersion >= 7))
					{
						// Run Network Ping against as many devices as the GM can find
						var nonGroupMasterDevices = orderedDevices.Where(d => d.NetworkAddress != groupMonitorAddress).ToList();
						// The group master is seeded as successful because it is never pinged;
						// only the other devices are.
						var successfulDevices = Models.Devices.Where(d => d.NetworkAddress == groupMonitorAddress).ToList();
						var failedDevices = new List<Device>();
						foreach (var device in nonGroupMasterDevices)
						{
							// A ping that throws counts as failed, so the repeater search still
							// tries to locate that device.
							try
							{
								// A null ping result means the device did not answer, the same as
								// an exception.
								var result = await client.NetworkPing(device.NetworkAddress.ToDeviceId()).ConfigureAwait(false);
								if (result != null)
								{
									successfulDevices.Add(device);
								}
								else
								{
									failedDevices.Add(device);
								}
							}
							catch (Exception)
							{
								failedDevices.Add(device);
							}
						}

						// If we didn't find everything, have GM search for repeaters to locate them
						if (failedDevices.Count > 0)
						{
							// RepeaterSearch's probe returns a plain Task, so a missing ping reply
							// is reported by throwing.
							async Task HasConnectivityFunc(RedboxBleClient currentClient, Device _, DeviceId deviceId)
							{
								var pingResult = await currentClient.NetworkPing(deviceId).ConfigureAwait(false);
								if (pingResult == null)
								{
									throw new Exception("Unable to ping device");
								}
							}

							// Device cloud ids are passed in proximity order from the group
							// master, so the search sees the same ordering as the ping loop.
							await ControllersHelper.RepeaterSearch(client, HasConnectivityFunc, groupMonitorAddress, successfulDevices, failedDevices, orderedDevices.Select(d => d.CloudId).ToList()).ConfigureAwait(false);
						}
					}

					// Call BuildAndWriteGroupTable for everyone
					bool success = await BuildAndWriteGroupTable(client, groupMonitorAddress, groupId, groupDevices).ConfigureAwait(false);

					// The group is re-read after the table write, so IsNetworked and EdgeDeviceKey
					// below come from the stored group as it is now.
					group = Models.Groups.ById(groupKey);

					_viewModel.Finish("writeGroupTable", success ? ProgressState.Finished : ProgressState.Failed);

					if (success)
					{
						// Mark all devices as commissioned locally
						foreach (var device in Models.Devices)
						{
							// Covers every device in Models.Devices, not just the earlier
							// groupDevices snapshot.
							device.IsCommissioned = true;
							await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
						}
					}
					// Runs whether or not the group table write succeeded.
					if (group.IsNetworked)
					{
						_viewModel.Start("uploadToEdgeDevice");
						bool networkedTasksSucceeded = true;

						EdgeDevice edgeDevice = null;
						var edgeDeviceId = group.EdgeDeviceKey;
						// If the edge device key is unknown, the error is logged and edgeDevice
						// stays null, so the legacy mode steps are skipped.
						try
						{
							edgeDevice = Models.EdgeDevices.ById(edgeDeviceId);
						}
						catch (KeyNotFoundException e)
						{
							AppAnalytics.TrackException(e, "Unknown device", new Dictionary<string, string>()
							{
								["edgeDeviceId"] = edgeDeviceId
							});
							Log.Error($"Group {groupKey} has an unknown edge device key {edgeDeviceId}");
						}
						var linePoweredDevices = Models.Devices.Where(d => d.IsLinePowered).ToList();
						// Legacy mode is needed when the edge device supports the nLa repeater but
						// at least one line-powered device does not. It is switched on before the
						// upload and off again afterwards.
						var needsEdgeDeviceLegacyMode = edgeDevice != null && edgeDevice.SupportsNLaRepeater && linePoweredDevices.Any(d => !d.SupportsNLaRepeater);
						if (needsEdgeDeviceLegacyMode)
						{
							await TrySetEdgeDeviceLegacyMode(client, edgeDevice.NetworkAddress.ToDeviceId(), true).ConfigureAwait(false);
						}

						// A failed clear only marks the step failed; the battery uploads still
						// run.
						var batteryData = await TryToClearBatteryDeviceData(client, group.GroupId).ConfigureAwait(false);
						if(!batteryData)
						{
							networkedTasksSucceeded = false;
						}

						// Battery devices come from the snapshot taken at the start of the method.
						var batteryDevices = groupDevices.Values.Where(d => !d.IsLinePowered).ToList();
						var completed = 0;
						foreach (var device in batteryDevices)
						{
							try
							{
								await PushBatteryDeviceDataTonEcy(client, device).ConfigureAwait(false);
								if (!device.IsNetworked)
								{
									device.IsNetworked = true;
									await Models.Devices.UpdateAsync(device).ConfigureAwait(false);
								}
							}
							catch (NoPacketResponseReceivedException noPacketException)
							{
								AppAnalytics.TrackException(noPacketException, "Failed to push battery device data", new Dictionary<string, string>()
								{
									["deviceId"] = device.CloudId
								});
								Log.Error($"Failed to push battery device data for {device.NetworkAddress}");
								_viewModel.Finish("uploadToEdgeDevice", ProgressState.Failed);
								networkedTasksSucceeded = false;
							}
							completed++;
							// With 3 battery devices, progress reads 1/3, 2/3, 3/3, including for
							// devices whose push failed.
							_viewModel.SetProgress("uploadToEdgeDevice", completed, batteryDevices.Count);
						}

						if (needsEdgeDeviceLegacyMode)
						{
							await TrySetEdgeDeviceLegacyMode(client, edgeDevice.NetworkAddress.ToDeviceId(), false).ConfigureAwait(false);
						}

						// Normal mode is restored only in the networked branch.
						await client.SetNetworkMode(RedboxNetworkMode.Normal).ConfigureAwait(false);
						_viewModel.Finish("uploadToEdgeDevice", networkedTasksSucceeded ? ProgressState.Finished : ProgressState.Failed);
					}
				}, _ =>
				{
					_viewModel.Finish("writeGroupTable", ProgressState.Failed);
					return TaskTools.NoOp();
				}).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// After the device is removed from the table, a returned address other than Default that
		/// matches a known device becomes the only group master. It is also set as the group's
		/// coordinator.
		/// </summary>
		private async Task RewriteGroupTableAsync(RedboxBleClient client, Device device, RewriteGroupTable rewriteGroupTableApiLevel)
		{
			var newGmAddress = await RemoveDeviceFromGroupTable(client, device.NetworkAddress, (int) rewriteGroupTableApiLevel).ConfigureAwait(false);
			if (newGmAddress != NetworkAddress.Default)
			{
				var newGm = Models.Devices.Where(d => d.NetworkAddress == newGmAddress).FirstOrDefault();
				if (newGm != null)
				{
					// Update group master
					foreach (var currentDevice in Models.Devices)
					{
						// Every other device has its group master flag cleared and saved.
						currentDevice.IsGroupMaster = currentDevice.NetworkAddress == newGmAddress;
						await Models.Devices.UpdateAsync(currentDevice).ConfigureAwait(false);
					}

					var group = Models.Groups.ById(newGm.GroupCloudId);
					group.CoordinatorId = newGm.CloudId;
					await Models.Groups.UpdateAsync(group).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Remove the battery device from seed configuration
		/// </summary>
		/// <param name="device">Battery device being removed</param>
		/// <exception cref="TaskCanceledException">Thrown if task is canceled before completion (user fail fast)</exception>
		/// <returns></returns>
		private async Task<bool> RemoveBatteryDevice(Device device)
		{
			// Set by the failure callback so the cancel can be raised after ForEachBatteryDeviceIn
			// returns.
			var userCanceled = false;
			// A switch is treated as an Lss battery device; anything else as Bss.
			var batteryDeviceType = device.IsSwitch
				? BatteryDeviceType.Lss
				: BatteryDeviceType.Bss;

			var success = await ForEachBatteryDeviceIn(batteryDeviceType,
				new List<Device>{device},
				async (_, client) =>
				{
					// The reset targets DeviceId.RedboxConnectedId rather than the device's
					// network address.
					await client.RestoreFactorySettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false);
					return true;
				},
				(_, wasCanceled) =>
				{
					userCanceled = wasCanceled;
					return TaskTools.NoOp();
				}).ConfigureAwait(false);

			// A user cancel becomes a TaskCanceledException; otherwise the result of
			// ForEachBatteryDeviceIn is returned.
			if (userCanceled)
			{
				throw new TaskCanceledException($"User canceled waiting for {batteryDeviceType}");
			}

			return success;
		}

		/// <summary>
		/// For API version 1 or lower, the legacy table is always written back and Default is
		/// returned. For later versions, the table is saved only if a non-battery device remains,
		/// and its first device becomes the new master address when it differs from the removed
		/// one.
		/// </summary>
		private async Task<NetworkAddress> RemoveDeviceFromGroupTable(RedboxBleClient client, NetworkAddress networkAddress, int nLaApiVersion)
		{
			var newGmAddress = NetworkAddress.Default;
			if (nLaApiVersion <= 1)
			{
				var groupTable = await client.ReadLegacyGroupTable().ConfigureAwait(false);
				groupTable.RemoveDevice(networkAddress);
				await WriteLegacyGroupTable(client, groupTable).ConfigureAwait(false);
			}
			else
			{
				var groupTable = await client.ReadGroupTable().ConfigureAwait(false);
				groupTable.RemoveDevice(networkAddress);
				// Only save if there is a device left
				if (groupTable.GetDevices().Where(d => !d.IsBatteryOperated).Count() > 0)
				{
					await WriteGroupTable(client, groupTable).ConfigureAwait(false);
					var first = groupTable.GetDevices().First();
					// For example, removing A from a table [A, B, C] and saving leaves B first, so
					// B's address is returned.
					if(first.NetworkAddress != networkAddress)
					{
						newGmAddress = first.NetworkAddress;
					}
				}
			}

			return newGmAddress;
		}

		private async Task DecommissionBatteryDevices(DecommissioningSuccessTable successTable)
		{
			// A table with no battery devices skips every reset and the delete.
			if (successTable.BatteryDevices.Count() == 0)
			{
				return;
			}

			// Distinct keeps enum names that share a value from being processed twice.
			foreach (var batteryDeviceType in ((BatteryDeviceType[])Enum.GetValues(typeof(BatteryDeviceType))).Distinct())
			{
				var deviceFilter = DeviceFilterFromType(batteryDeviceType);
				var targetDevices = successTable.BatteryDevices.Where(deviceFilter);

				await ForEachBatteryDeviceIn(batteryDeviceType, targetDevices, async (device, client) =>
					{
						await client.RestoreFactorySettingsAsync().ConfigureAwait(false);
						// A device is only marked successful after its reset completes, so failed
						// devices are kept in storage.
						successTable.MarkSuccessful(device.NetworkAddress);
						return true;
					}, (_, taskCanceled) =>
					{
						Log.Error($"{DateTime.Now} Error decommissioning {batteryDeviceType}.");
						return TaskTools.NoOp();
					}).ConfigureAwait(false);
			}
			
			// Only battery devices marked successful are deleted from storage.
			var devicesToDelete = successTable.SuccessfulBatteryDevices;
			await Models.Devices.DeleteAsync(devicesToDelete.Select(d => d.CloudId)).ConfigureAwait(false);
		}

		private async Task DecommissionFixtures(string groupKey, DecommissioningSuccessTable successTable)
		{
			if (successTable.LinePoweredDevices.Count() == 0)
			{
				return;
			}

			// Each line-powered address is reset through the group master's connection, with
			// retries. A false result throws so DoLineDevices sees the failure.
			await OnGroupMasterOf(groupKey, client => successTable.DoLineDevices(async address =>
			{
				if (!await client.RestoreFactorySettingsWithRetriesAsync(address.ToDeviceId()).ConfigureAwait(false))
				{
					throw new Exception($"Failed to restore factory settings for {address}");
				}
			}), _ => TaskTools.NoOp()).ConfigureAwait(false);
		}

		private async Task<DecommissioningSuccessTable> BuildDecommissioningLegacyTable(string groupKey, LegacyGroupTable table)
		{
			IEnumerable<Device> successDevices;
			// If the group's last table write matches the table's save stamp, every stored device
			// counts. Otherwise only devices whose addresses appear in the table count.
			if (Models.Groups.ById(groupKey).LastTableWrite == table.LastSaved)
			{
				successDevices = Models.Devices;
			}
			else
			{
				successDevices = await Models.Devices
					.ByNetworkAddresses(table.NetworkAddresses())
					.ConfigureAwait(false);
			}

			return new DecommissioningSuccessTable(successDevices.ToList(), table.GroupCoordinatorAddress);
		}

		private async Task<DecommissioningSuccessTable> BuildDecommissioningTable(string groupKey, GroupTable table)
		{
			IEnumerable<Device> successDevices;
			var group = Models.Groups.ById(groupKey);
			// A missing or blank stored CRC never matches, so the address lookup is used.
			var groupHasCrc = !string.IsNullOrWhiteSpace(group.GroupTableCrc);
			var tableCrc = groupHasCrc
				? group.GroupTableCrc.HexToBytes()
				: new byte[0];

			if (groupHasCrc && tableCrc.SequenceEqual(table.Crc))
			{
				successDevices = Models.Devices;
			}
			else
			{
				successDevices = await Models.Devices
					.ByNetworkAddresses(table.NetworkAddresses())
					.ConfigureAwait(false);
			}

			// The first device in the table is taken as the coordinator address.
			return new DecommissioningSuccessTable(successDevices.ToList(), table.GetDevices().FirstOrDefault().NetworkAddress);
		}
	}
}
