/*
 * Applies front-end settings requests to devices: it toggles indoor positioning mode through a
 * group master connection and writes trim values to selected devices. Each trim method hands a
 * per-device SettingsOverlay builder to AdjustTrim, which gathers the overlays and passes them to
 * the base SaveSettings. Progress reports raised through the SettingsUpdated event reach
 * NotifyProgress. NotifyProgress forwards the successful devices to UpdateSettings and sends a
 * progress message to the front end.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.nLight;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Comm;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Redbox.Application.Behaviors;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Resources;
using ZalviRen.Utils.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace ZalviRen.Redbox.Application.Controllers
{
	internal class SettingsController : BaseController
	{
		private static readonly ILog Log = LogProvider.For<SettingsController>();

		public SettingsController(App app) : base(app)
		{
			// Subscribed in the constructor, so every progress report this instance raises is
			// relayed to the front end.
			SettingsUpdated += NotifyProgress;
		}

		public async Task SetIpsMode(string groupKey, bool enabled)
		{
			AppAnalytics.TrackEvent(new Dictionary<string, string>
			{
				{"groupKey", groupKey},
				{"enabled", enabled.ToString()}
			});

			// Fixtures come from all known devices that support positioning, not only those in
			// groupKey's group.
			List<Device> fixtures = Models.Devices.Where(d => d.SupportsIps).ToList();
			GroupId groupId = Models.Groups.ById(groupKey).GroupId;

			await OnGroupMasterOf(
				groupKey,
				async client =>
				{
					Models.ScanResponses
						.Where(d => d is RedboxDevice)
						.Cast<RedboxDevice>()
						.First(d => d.GroupId == groupId && d.Flags.HasFlag(RedboxDeviceFlags.GroupMaster));

					foreach (Device device in fixtures)
					{
						int vlcId = device.VlcIndex;
						// A VLC index of zero or below counts as invalid. Such a device still
						// receives the mode command, but always with false: index 0 with enabled
						// true sends false and sets no VLC code.
						bool validVlcId = device.VlcIndex > 0;
						bool ipsMode = validVlcId && enabled;

						if (!validVlcId)
						{
							Log.Error($"Device {device.NetworkAddress} has an invalid VLC index");
						}

						await client.SetIndoorPositioningMode(
							device.NetworkAddress.ToDeviceId(),
							ipsMode)
							.ConfigureAwait(false);

						// An ArgumentOutOfRangeException from looking up or sending the code is
						// logged and tracked, and the loop moves on to the next device.
						if (ipsMode)
						{
							try
							{
								VlcId vlc = VlcId.GetVlcIdById(vlcId);
								await client.SetVlcCode(device.NetworkAddress.ToDeviceId(), vlc.ToAscii())
									.ConfigureAwait(false);
							}
							catch (ArgumentOutOfRangeException ex)
							{
								AppAnalytics.TrackException(ex, "Set VLC ID failed");
								Log.Error($"Failed to set VLC ID: {ex}");
							}
						}
					}

					// Runs only after every fixture has been processed on this connection.
					await ResetOnDisconnectIfNecessary(client)
						.ConfigureAwait(false);
				},
				taskCancelled =>
				{
					// A cancelled task gets no error message; any other failure shows the enable
					// or disable error that matches the request.
					if (!taskCancelled)
					{
						RespondWithError(enabled 
							? AppResources.VlcFailedToEnableBLE 
							: AppResources.VlcFailedToDisableBLE);
					}

					return TaskTools.NoOp();
				});

			// Reached once OnGroupMasterOf has returned, after either callback.
			RespondAccessPointsFree();
		}


		/// <summary>
		/// Overlays are keyed by the device id string built from each device's network address, not
		/// by the caller's key. Two keys that resolve to the same address make Dictionary.Add throw
		/// ArgumentException. A device without output still gets an entry, but with an empty
		/// overlay.
		/// </summary>
		private async Task AdjustTrim(List<string> deviceKeys, Action<SettingsOverlay> assignValues)
		{
			Dictionary<string, SettingsOverlay> changeSets = new Dictionary<string, SettingsOverlay>();
			Dictionary<string, Device> deviceKeyLookup = new Dictionary<string, Device>();

			foreach (string deviceId in deviceKeys)
			{
				Device device = Models.Devices.ById(deviceId);
				string key = device.NetworkAddress.ToDeviceId().ToString();

				deviceKeyLookup.Add(key, device);

				SettingsOverlay settingsOverlay = new SettingsOverlay();

				if (device.HasOutput)
				{
					assignValues(settingsOverlay);
				}

				changeSets.Add(key, settingsOverlay);
			}

			await SaveSettings(deviceKeyLookup, changeSets)
				.ConfigureAwait(false);
		}

		/// <summary>
		///  0 - 100 range
		/// </summary>
		public async Task AdjustVoltageTrim(List<string> deviceKeys, int? lowEndVoltageTrim, int? highEndVoltageTrim)
		{
			AppAnalytics.TrackEvent(new Dictionary<string, string>
			{
				{"deviceCount", deviceKeys.Count.ToString()}
			});

			// A null argument leaves that trim untouched. Both values are written at pole 0.
			await AdjustTrim(deviceKeys,
							 settingsOverlay =>
							 {
								 // Ntc encoding
								 if (highEndVoltageTrim.HasValue)
								 {
									 // Voltage trims are passed as plain ints, while the other
									 // trim methods wrap their values in RawSettingValue.
									 settingsOverlay.SetPoleValue(SettingEncoding.TrimVoltageHighEnd, 0, highEndVoltageTrim.Value);
								 }

								 if (lowEndVoltageTrim.HasValue)
								 {
									 settingsOverlay.SetPoleValue(SettingEncoding.TrimVoltageLowEnd, 0, lowEndVoltageTrim.Value);
								 }
							 })
				.ConfigureAwait(false);
		}

		/// <summary>
		/// 1 - 9000 range
		/// </summary>
		public async Task AdjustDigitalTrim(List<string> deviceKeys, int? highEndTrimDigital, int? lowEndTrimDigital)
		{
			AppAnalytics.TrackEvent(new Dictionary<string, string>
			{
				{"deviceCount", deviceKeys.Count.ToString()}
			});

			await AdjustTrim(deviceKeys,
							 settingsOverlay =>
							 {
								 // Ntc encoding
								 if (highEndTrimDigital.HasValue)
								 {
									 // A value is wrapped in RawSettingValue as given, with no
									 // range check against the documented 1 to 9000.
									 settingsOverlay.SetPoleValue(SettingEncoding.TrimDigitalHighEnd, 0, new RawSettingValue(highEndTrimDigital.Value));
								 }

								 if (lowEndTrimDigital.HasValue)
								 {
									 settingsOverlay.SetPoleValue(SettingEncoding.TrimDigitalLowEnd, 0, new RawSettingValue(lowEndTrimDigital.Value));
								 }
							 })
				.ConfigureAwait(false);
		}

		/// <summary>
		/// 1 - 9000 range
		/// </summary>
		public async Task AdjustPhaseCutDimmingTrim(List<string> deviceKeys, int? highEndTrim, int? lowEndTrim, int? phaseLoadType)
		{
			AppAnalytics.TrackEvent(new Dictionary<string, string>
			{
				{"deviceCount", deviceKeys.Count.ToString()}
			});

			await AdjustTrim(deviceKeys,
							 settingsOverlay =>
							 {
								 if (highEndTrim.HasValue)
								 {
									 settingsOverlay.SetPoleValue(SettingEncoding.TrimPrecisionHighEnd,
																  0,
																  new RawSettingValue(highEndTrim.Value));
								 }

								 if (lowEndTrim.HasValue)
								 {
									 settingsOverlay.SetPoleValue(SettingEncoding.TrimPrecisionLowEnd, 0, new RawSettingValue(lowEndTrim.Value));
								 }

								 if (phaseLoadType.HasValue)
								 {
									 // The load type uses the same NecPhaseLoadType encoding as
									 // the 277 variant below.
									 settingsOverlay.SetPoleValue(SettingEncoding.NecPhaseLoadType, 0, new RawSettingValue(phaseLoadType.Value));
								 }
							 })
				.ConfigureAwait(false);
		}

		/// <summary>
		/// 1 - 9000 range
		/// </summary>
		public async Task AdjustPhaseCutDimming277Trim(List<string> deviceKeys, int? highEndTrim, int? lowEndTrim, int? phaseLoadType)
		{
			AppAnalytics.TrackEvent(new Dictionary<string, string>
			{
				{"deviceCount", deviceKeys.Count.ToString()}
			});

			await AdjustTrim(deviceKeys,
							 settingsOverlay =>
							 {
								 if (highEndTrim.HasValue)
								 {
									 // Only the high and low trims switch to the 277 encodings;
									 // the load type still writes NecPhaseLoadType.
									 settingsOverlay.SetPoleValue(SettingEncoding.TrimPrecisionHighEnd277,
																  0,
																  new RawSettingValue(highEndTrim.Value));
								 }

								 if (lowEndTrim.HasValue)
								 {
									 settingsOverlay.SetPoleValue(SettingEncoding.TrimPrecisionLowEnd277, 0, new RawSettingValue(lowEndTrim.Value));
								 }

								 if (phaseLoadType.HasValue)
								 {
									 settingsOverlay.SetPoleValue(SettingEncoding.NecPhaseLoadType, 0, new RawSettingValue(phaseLoadType.Value));
								 }
							 })
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Hides the base method so that each call records an analytics event. The base call always
		/// receives true, whatever sendToFrontEnd holds.
		/// </summary>
		[SuppressMessage("ReSharper", "MethodOverloadWithOptionalParameter")]
		new public void UpdateSettings(List<string> deviceKeys, bool sendToFrontEnd = true)
		{
			AppAnalytics.TrackEvent(new Dictionary<string, string>
			{
				{"deviceCount", deviceKeys.Count.ToString()}
			});

			base.UpdateSettings(deviceKeys, true);
		}

		/// <summary>
		/// With totalDevices 4, one failed and two successful, completedProgress is 3, so
		/// currentProgress is 300 / 4 = 75 and allSettingsSuccessful is false. With one failed and
		/// three successful, allSettingsSuccessful becomes true, because failures count toward
		/// completion. A totalDevices of zero throws DivideByZeroException.
		/// </summary>
		private void NotifyProgress(string groupId, int totalDevices, List<string> failedDevices, List<string> successfulDevices)
		{
			// Never set in this method, so every report sends false.
			bool discoveryFailed = false;

			int completedProgress = failedDevices.Count + successfulDevices.Count;
			bool allSettingsSuccessful = completedProgress == totalDevices;
			int currentProgress = (completedProgress * 100) / totalDevices;

			Log.Info($"Progress saving: groupId {groupId}, completed {allSettingsSuccessful}, progress {currentProgress}, " +
				$"discovery failed {discoveryFailed}, failed devices {failedDevices.Count}, successful devices {successfulDevices.Count}");

			if (successfulDevices.Count > 0)
			{
				// Goes through this class's UpdateSettings, so the refresh also records an
				// analytics event.
				UpdateSettings(successfulDevices);
			}

			foreach (string device in successfulDevices)
			{
				Log.Info("device successfully updated: " + device);
			}

			foreach (string device in failedDevices)
			{
				Log.Info("failed device: " + device);
			}

			// The front end receives the group id, the percentage and both device lists on the
			// settings:progressSaving channel.
			Respond("settings:progressSaving",
			new
			{
				group = groupId,
				allSettingsSuccessful,
				currentProgress,
				discoveryFailed,
				failedDevices,
				successfulDevices
			});
		}
	}
}
