/*
 * Drives BLE scanning and a curtsy session with one access point, reporting each stage through
 * Respond messages. StartCurtsy finds the device among current scan responses and connects to it.
 * A battery-powered device is connected by object after a wake-up wait, and a line-powered one by
 * id. StopCurtsy cancels both the curtsy and any pending connection attempt, then frees the access
 * points.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.Redbox.Application.Controllers
{
	public class AccessPointsController : BaseController
	{
		private static readonly ILog Log = LogProvider.For<AccessPointsController>();

		public AccessPointsController(App app) : base(app) { }

		public void StopScanning() => Ble.DeactivateScans();

		public void Refresh() => TryActivateScans();
		/// <summary>
		/// Scans are reactivated only while the BLE layer reports group updates still pending;
		/// otherwise this does nothing.
		/// </summary>
		public void RefreshForPendingGroupUpdates()
		{
			if (Ble.HasPendingGroupUpdates)
				TryActivateScans();
		}

		public async Task StartCurtsy(Guid accessPointId)
		{
			var redboxDevice = Models.ScanResponses.OfType<RedboxDevice>().Cast<RedboxDevice>().FirstOrDefault(sr => sr.Id == accessPointId);

			Log.Info($"Curtsying: {accessPointId}");

			var curtsyInterval = TimeSpan.FromMilliseconds(1500);

			try
			{
				var connectedTask = new Func<RedboxBleClient, Task>(async client =>
				{
					// The curtsy loop gets a deadline 200 ms after connection plus the 1500 ms
					// interval; a false result is reported as an unresponsive device.
					var continueUntil = DateTime.Now + TimeSpan.FromMilliseconds(200);
					Respond("accessPoints:curtsyConnected", new { id = accessPointId });
					var curtsyComplete = await client.CurtsyUntilCanceled(continueUntil, curtsyInterval).ConfigureAwait(false);
					Log.Info("Curtsy thread exited");
					if (!curtsyComplete)
					{
						RespondWithError(AppResources.DeviceUnresponsiveCurtsy);
					}
				});
				// Runs whether or not the attempt was canceled: it reports the connection error,
				// releases the access points and completes synchronously.
				var onFailure = new Func<bool, Task>(taskCanceled =>
				{
					RespondWithError(AppResources.CouldNotConnectToDevice);

					RespondAccessPointsFree();

					return TaskTools.NoOp();
				});
				if (!redboxDevice.IsLinePowered)
				{
					// If the battery device does not wake, the method returns early, but the
					// finally block still sends curtsyStopped.
					if (!await WaitForBatteryAccessPointWakeUp(redboxDevice).ConfigureAwait(false))
					{
						return;
					}
					await Ble.WithConnectionTo(redboxDevice, connectedTask, onFailure).ConfigureAwait(false);
				}
				else
				{
					await Ble.WithConnectionTo(accessPointId, connectedTask, onFailure).ConfigureAwait(false);
				}
				Log.Info("Connection thread exited");
			}
			catch (Exception e)
			{
				System.Diagnostics.Debugger.Break();
				AppAnalytics.TrackException(e, message: "Error during curtsy");
				Log.Error("Exception starting curtsy: " + e);
			}
			finally
			{
				Log.Info("Propagating curtsy stop message!");
				Respond("accessPoints:curtsyStopped");
			}
		}

		public async Task StopCurtsy(Guid accessPointId)
		{
			var client = await Ble.GetRedboxBleClientAsync(accessPointId).ConfigureAwait(false);
			client?.CancelCurtsy();

			await Ble.CancelCurrentConnectionAttempt().ConfigureAwait(false);
			RespondAccessPointsFree();
		}

		public async Task CancelSearch(string cancellationId)
		{
			await App.CancelTaskAndWait(Guid.Parse(cancellationId)).ConfigureAwait(false);

			Ble.DeactivateScans();
			Respond("accessPoints:searchCanceledByUser", new { cancellationId });
		}
	}
}
