using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
	public abstract partial class BaseController : Common.CommonBaseController
	{
		private static readonly ILog Log = LogProvider.For<BaseController>();
		private static CancellationTokenSource _activeModeCancellationTokenSource = null;
		protected static bool IsActiveStateClientBusy { get; set; } = false;

		/// <summary>
		/// Returns true if line powered sensors found, false otherwise. But more importantly, the group's master table
		/// is updated with all devices found.
		/// </summary>
		/// <param name="groupKey">group id (cloudid)</param>
		/// <param name="gcAddress">network address of any sensor in the active group</param>
		/// <param name="discoverGroupDeviceTasks">funcs that discover and persist a device to master (realm) table.</param>
		/// <param name="discoverGroupDeviceNotifyAction">action that can be invoked to send device discovery updates to the ui.</param>
		/// <param name="isCancelable">If true, the task is cancelable</param>
		/// <returns></returns>
		protected Task<bool> DiscoverGroupDevicesAsync(string groupKey,
											 		   NetworkAddress gcAddress,
											 		   Func<RedboxBleClient, Device, DeviceId, Task<Device>> discoverGroupDeviceTasks,
													   Action<string, bool> discoverGroupDeviceNotifyAction,
													   bool isCancelable = false)
		{
			bool success = true;
			bool canceled = false;

			// success and canceled are captured by both callbacks; the failure callback forces
			// success to false, so a cancelled or failed run never reports success.
			return RespondToPendingBluetoothCommands(false, "Group Discovery", async (client) =>
			{
				bool includeBatteryDevices = false;

				Group group = Models.Groups.First(g => g.CloudId == groupKey);

				// The group master is excluded because discovery here covers only the other line
				// powered members; new devices are skipped until they are part of the group.
				var linePoweredDevices = Models.Devices.Where(d => d.GroupCloudId == groupKey && d.IsLinePowered && d.IsCommissioned && !d.IsGroupMaster).ToArray(); // ToArray captures a copy of the enumerable's current state
				var batteryPoweredSensors =  Models.Devices.Where(d =>
					d.GroupCloudId == groupKey &&
					(d.HasOccupancySensor || d.HasPhotocell) &&
					!d.IsLinePowered &&
					d.IsCommissioned).ToArray();

				// Do not include battery devices if they are not online.
				// Otherwise the client returns InvalidState
				// and stops discovery entirely.
				if (batteryPoweredSensors.Any()
					&& !Ble.IsDisconnected)
				{
					includeBatteryDevices = true;
				}

				var discoverTask = new Func<RedboxBleClient, Task>(async (discoverTaskClient) =>
				{
					// A channel of 0 is treated as unknown, so the stored channels of the line
					// powered devices are left as they are.
					int groupRfChannel = (int)(await discoverTaskClient.ReadRfSettingsAsync(DeviceId.RedboxConnectedId).ConfigureAwait(false)).Channel;
					if (groupRfChannel != 0)
					{
						// update the rf channel for linePowered devices that will be discovered.
						// If they are properly in the group, their channel is wrong, and therefor
						// will never be discovered.
						foreach (Device ld in linePoweredDevices)
						{
							ld.RFChannel = groupRfChannel;
						}
					}

					// you need to discover line powered devices so that rssi values
					// for discovered devices are accurate - particularly when the battery
					// devices are controlled by the GC
					Task<bool> discoverLinePoweredTask;
					// Only one of the two paths gets the notify action: a cancelable run passes
					// null and reports through the registered cancel id instead.
					if (isCancelable)
					{
						// a cancelable discovery is registered with the app and sends no device updates to the ui
						var cancelSource = new CancellationTokenSource();
						discoverLinePoweredTask = DiscoverLinePoweredDevices(discoverTaskClient, linePoweredDevices.ToList(), discoverGroupDeviceTasks,
																			 null, cancelSource.Token);
						// The task is registered after it has started, so the UI can only cancel
						// it once "groups:discoverStarted" has been sent with this id.
						Guid cancelId = App.RegisterCancellableTask(discoverLinePoweredTask, cancelSource);
						Respond("groups:discoverStarted", new { groupKey, cancellationId = cancelId });
					}
					else
					{
						discoverLinePoweredTask = DiscoverLinePoweredDevices(discoverTaskClient, linePoweredDevices.ToList(), discoverGroupDeviceTasks,
																			 discoverGroupDeviceNotifyAction, CancellationToken.None);
					}
					// Line powered discovery always runs first; battery sensors are woken and
					// discovered only after it finishes.
					success = await discoverLinePoweredTask.ConfigureAwait(false);

					if (includeBatteryDevices)
					{
						// The two results are combined with &=, so a battery failure turns an
						// otherwise successful run into false, but never the reverse.
						success &= await WakeAndDiscoverSensors(groupKey, discoverGroupDeviceTasks,
																discoverTaskClient, batteryPoweredSensors,
																groupRfChannel).ConfigureAwait(false);
					}

					// The group is looked up again rather than reusing group, so the firmware
					// state is read after discovery has run.
					Group group_master = Models.Groups.First(g => g.CloudId == groupKey);
					// Any firmware update state other than Stable is reset to stable once discovery
					// completes, and the watchdog for the group is dropped.
					if (group_master.FirmwareUpdateState != FirmwareUpdateVerificationState.Stable)
					{
						group_master.SetFirmwareUpdateStatusStable();
						await Models.Groups.UpdateAsync(group_master, false).ConfigureAwait(false);
						Ble.FwStatusWatchdogRemove(groupKey);
					}
				});

				await discoverTask(client).ConfigureAwait(false);

				return success;
			}, async( taskCancelled ) =>
			{
				success = false;
				// An unexpected failure tells the UI through both a discovery update flagged
				// Unexpected and an error message; a cancel does neither.
				if (!taskCancelled)
				{
					var info = new DeviceDiscoveryInfo(groupKey);
					info.Flags |= ErrorReasons.Unexpected;
					Respond("groups:deviceDiscovery", info);
					RespondWithError(AppResources.GroupDiscoveryFailed);
				}
				else
				{
					canceled = true;
				}
				// The access points are released on both failure and cancel.
				RespondAccessPointsFree();
				await TaskTools.NoOp();
			}, responseTimeOutSecs: RESPONSE_TIMEOUT_SECONDS * 2);
		}

		/// <summary>
		/// Wakes the low power sensors of deviceKeys (all when null), at most count of them when a
		/// count is given, through the device at gcAddress or else the group master.
		/// </summary>
		protected async Task WakeupLowPowerDevicesIfNecessary(RedboxBleClient client, List<string> deviceKeys = null, NetworkAddress gcAddress = null, int? count = null)
		{
			string sensorItemText = "Touchless Wake ";
			List<Device> allDevices = Models.Devices.ToList();
			// When deviceKeys is null, every low power sensor in Models.Devices is included, not
			// just those of one group.
			List<Device> sensors = allDevices.Where(d => { return (d.IsLinePowered == false) && (d.HasOccupancySensor || d.HasPhotocell); }).ToList();
			if (deviceKeys != null)
			{
				sensors = sensors.Where(d => { return deviceKeys.Contains(d.CloudId); }).ToList();
			}
			if (count.HasValue)
			{
				sensors = sensors.Take(count.Value).ToList();
			}

			if (sensors.Count > 0)
			{
				// Without gcAddress the device flagged as group master is used; otherwise the
				// device at that address.
				Device device = (gcAddress == null) ? allDevices.FirstOrDefault(d => { return d.IsGroupMaster; }) : allDevices.FirstOrDefault(d => { return d.NetworkAddress == gcAddress; });
				if (device != null)
				{

					var activeAddresses = new List<NetworkAddress>();
					var inactiveAddresses = new List<NetworkAddress>();
					var manualAddresses = new List<NetworkAddress>();

					// Touchless wake is used only if the GC supports it and at least one sensor
					// does.
					if (!device.SupportsTouchlessWake || sensors.All(d => !d.SupportsTouchlessWake))
					{
						// The GC or every sensor in the group lacks TLW.
						// All sensors have to be woken manually.
						manualAddresses = sensors.Select(d => d.NetworkAddress).ToList();
					}
					else
					{
						// Sensors that support TLW are woken by the GC,
						// the others have to be woken manually.
						inactiveAddresses = sensors.Where(d => d.SupportsTouchlessWake).Select(d => d.NetworkAddress).ToList();
						manualAddresses = sensors.Where(d => !d.SupportsTouchlessWake).Select(d => d.NetworkAddress).ToList();

						// A single LocalGroup wakeup is sent for the whole group; a false result
						// aborts before any waiting starts.
						if (!await client.WakeupLowPowerDevices(RedboxBleClient.WakeupLowPowerDevicesMode.LocalGroup)
							.ConfigureAwait(false))
						{
							throw new InvalidOperationException("Failed to send low power wakeup");
						}
					}

					Guid cancellationId = Guid.NewGuid();
					var cancellationTokenSource = new CancellationTokenSource();
					// activeAddresses starts empty and gains each sensor once it answers.
					Task task = WaitForLowPowerWakeup(client, activeAddresses, inactiveAddresses,
													  manualAddresses, cancellationId, cancellationTokenSource.Token);
					// The task is registered under cancellationId, which is the id sent to the UI
					// with each "sensor:batteryWakeup" update.
					App.AddCancellableTask(cancellationId, task, cancellationTokenSource);
					await task.ConfigureAwait(false);
				}
				else
				{
					Log.Error(sensorItemText + "impossible: no device with " + ((gcAddress == null) ? "GM flag set" : (String.Format("network address {0}", gcAddress))));
				}
			}
			else
			{
				Log.Info(sensorItemText + "N/A: no low power sensor");
			}
		}

		private async Task WaitForLowPowerWakeup(RedboxBleClient client,
												 List<NetworkAddress> activeAddresses,
												 List<NetworkAddress> inactiveAddresses,
												 List<NetworkAddress> manualAddresses,
												 Guid cancellationId,
												 CancellationToken token)
		{
			Action notifyUI = () =>
			{
				Respond("sensor:batteryWakeup", new { activeCount = activeAddresses.Count, inactiveCount = inactiveAddresses.Count, manualCount = manualAddresses.Count, cancellationId });
			};

			// The loop ends only when every sensor has answered, or on cancel or error; there is
			// no overall time limit.
			Func<int> remainingCount = () => { return (inactiveAddresses.Count + manualAddresses.Count); };

			try
			{
				notifyUI();
				while (remainingCount() > 0)
				{
					// A default token can never be cancelled, so the check is skipped for it.
					if (token != default)
					{
						token.ThrowIfCancellationRequested();
					}

					var activatedAddresses = new List<NetworkAddress>();
					foreach (NetworkAddress pendingAddress in inactiveAddresses.Concat(manualAddresses))
					{
						try
						{
							RfSettingsPayload payload = await client.ReadAdvRfSettingsAsync(pendingAddress.ToDeviceId()).ConfigureAwait(false);
							// A sensor counts as awake only when the reply carries its own network
							// address.
							if (payload.NetworkAddress == pendingAddress)
							{
								activatedAddresses.Add(pendingAddress);
							}
						}
						catch (NoPacketResponseReceivedException)
						{
							// skip
						}
					}

					if (activatedAddresses.Count > 0)
					{
						inactiveAddresses.RemoveAll(adr => activatedAddresses.Contains(adr));
						manualAddresses.RemoveAll(adr => activatedAddresses.Contains(adr));
						activeAddresses.AddRange(activatedAddresses);
						notifyUI();
					}

					if (remainingCount() > 0)
					{
						// Sensors are polled every 2 seconds; the delay also takes the token, so a
						// cancel ends the wait right away.
						await Task.Delay(2000, token).ConfigureAwait(false);
					}
				}
			}
			catch (OperationCanceledException)
			{
				// Convert to TaskCanceledException so inheritors can catch it if needed.
				throw new TaskCanceledException("Wait for low power wakeup cancelled by UI");
			}
			catch (Exception)
			{
				// Any other failure tells the UI the wakeup ended before being rethrown; a cancel
				// does not send this message.
				Respond("sensor:wakeupCanceled");
				throw;
			}
		}
	}
}
