/*
 * Helpers for group operations: a keep-alive loop that pings each device in turn every three
 * seconds until cancelled and drops the active connection on any other failure, plus a factory for
 * progress callbacks that count completed devices.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ViewModels;
using ZalviRen.Redbox.Application.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers {
	public partial class GroupsController : BaseController {
		private enum SingleDecommissionResult {
			Success,
			FailedReadingConnectedDeviceCapabilities,
			CannotDecommissionGm,
			Failed
		}

		private enum RewriteGroupTable {
			Version1 = 1,
			Version2 = 2
		}

		/// <summary>
		/// The index wraps to zero after the last device, so pings go round-robin; an empty list
		/// makes the indexer throw, which the general catch handles by disconnecting.
		/// </summary>
		private async Task KeepRepeatersAliveAsync(List<Device> devices, Func<Device, Task> pingDevice, CancellationToken cancellationToken) {
			var deviceIndex = 0;
			while (!cancellationToken.IsCancellationRequested) {
				try {
					var device = devices[deviceIndex++];
					await pingDevice(device).ConfigureAwait(false);
					if (deviceIndex >= devices.Count) {
						deviceIndex = 0;
					}
					// Cancellation during this delay raises TaskCanceledException, which is
					// swallowed so the loop condition ends the method.
					await Task.Delay(3000, cancellationToken).ConfigureAwait(false);
				} catch (TaskCanceledException) {
				} catch (BleConnectionFailureException) {
					Log.Error("Ble disconnected, cancel repeater status check");
					RespondWithError(AppResources.RepeaterStatusCanceled);
					await DisconnectFromActiveState().ConfigureAwait(false);
					return;
				} catch (Exception ex) {
					Log.Error(string.Format("Repeater Status ActiveStateKeepAlive exception: {0}", ex));
					await DisconnectFromActiveState().ConfigureAwait(false);
					return;
				}
			}
		}

		private static Action<string, bool> CreateDeviceProgressCallback(GenericProgressViewModel vm, List<Device> devices) {
			var devicesCompleted = 0;
			return (deviceKey, success) => {
				// The counter is captured once per factory call, so with three devices successive
				// calls report 1, 2 and 3 of 3.
				vm.SetProgress("deviceProgression", devicesCompleted + 1, devices.Count());
				devicesCompleted++;
			};
		}
	}
}
