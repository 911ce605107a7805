namespace ZalviRen.OnRamp.Application.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Threading.Tasks;
	using ZalviRen.OnRamp.Application.BehaviorProgramming;
	using ZalviRen.OnRamp.Application.Helpers;
	using BluetoothLE.Zone.Comm;
	using Conditions;
	using Newtonsoft.Json;
	using nLight.SensorNet.Packets.Settings;
	using nLight.SensorNet.Settings;

	/// <summary>
	///     A comparision between a daylight sesnor and the dimming levels of any of the poles on fixtures part of the offset
	/// </summary>
    public class PhotoSensorOffsetsController : Interfaces.IController
	{
		private App App { get; set; }

		public PhotoSensorOffsetsController(App app)
		{
			this.App = app;
		}

		/// <summary>
		/// Gets devices which have offset settings
		/// </summary>
		/// <param name="accessPointId">The access point to interrogate</param>
		/// <param name="photocellId">The daylight sesnor the devices will be dimming in response to</param>
		/// <param name="pole">The pole of the daylight sensor</param>
		/// <returns>A task that sends the devices as PhotosensorOffset objects to the client</returns>
		public async Task GetOffsetDevices(Guid accessPointId, string photocellId, int pole)
		{
			// The spinner is shown before any network call, so every exit path must send show =
			// false, as the catch block and the normal end both do.
			this.App.Respond("photosensorOffset:updateShowSpinner", new { show = true, accessPointId });

			var accessPointClient = await this.App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait(false);
			List<PhotosensorOffset> poList = new List<PhotosensorOffset>();

			try {
				var ZoneDevices = await accessPointClient.GetZoneDevicesAsync(forceRefresh: true, includeLightLevel50mSSamples: false).ConfigureAwait(false);
				// The behaviours are rebuilt from this device list, so each access point shows its own.
				BehaviorProgramming.Behaviors.GetBehaviors(ZoneDevices);
				foreach (var behavior in BehaviorProgramming.Behaviors.Behaviours.FindAll(p => p.Poles.ContainsKey(photocellId))) {
					var deviceBehavior = behavior.Poles.FirstOrDefault(p => p.Key == photocellId);
					// Only behaviours that list the requested sensor pole among that sensor's
					// poles contribute fixtures.
					if (deviceBehavior.Value.Contains(pole)) {
						var photosensor = behavior.Behaviors.Values.FirstOrDefault(q => q.isDaylightEnabled && q.BroadcastId == photocellId);
						if (photosensor != null) {
							foreach (var deviceItem in behavior.Poles) {//fixtures
								// The sensor itself, photocell devices and devices without outputs
								// are excluded, so only plain output fixtures are listed.
								var device = ZoneDevices.FirstOrDefault(p => p.DeviceId.ToString() != deviceBehavior.Key && !p.HasPhotocell && p.HasOutput && p.DeviceId.ToString() == deviceItem.Key);
								// A fixture reached through several behaviours is listed only
								// once, with all of its poles.
								if (device != null && !poList.Exists(p => p.DeviceId == device.DeviceId.ToString())) {
									for (var poleIndex = 0; poleIndex < device.PoleCount; poleIndex++) {
										PhotosensorOffset po = new PhotosensorOffset
										{
											DeviceId = device.DeviceId.ToString(),
											DisplayName = device.ModelName + " " + device.DeviceId,
											DeviceModelName = device.ModelName
										};

										// Pole numbers are one-based; single-pole fixtures keep
										// the bare name, so a two-pole fixture shows as "... P1"
										// and "... P2".
										if (device.PoleCount > 1) { po.DisplayName += " P" + (poleIndex + 1); }
										po.Pole = poleIndex + 1;
										po.IsIdentity = !device.HasPhotocell || !device.IsDimmable;

										var dualzoneItem = device.DefaultSettingsPayload.GetValues().FirstOrDefault(p => p.Type == SettingType.LightLevel && p.PoleNumber == poleIndex + 1);
										if (dualzoneItem != null)
										{
											var dzSetting = dualzoneItem.Field.Options.FirstOrDefault(p => p.BinaryValue == dualzoneItem.GetValueInt32());
											// Option text is a percentage such as "-20%"; dropping
											// the last character leaves -20. Text without a
											// trailing character or a non-numeric prefix throws
											// here.
											var offset = Convert.ToInt32(dzSetting.Text.Remove(dzSetting.Text.Length - 1, 1));
											po.DimValue = offset;
											// Poles without a light level setting are left out of
											// the list.
											poList.Add(po);
										}
									}
								}
							}
						}
					}
				}
			} catch (nLight.SensorNet.Packets.NoPacketResponseReceivedException) {
				this.App.Respond("photosensorOffset:updateShowSpinner", new {show = false, accessPointId});
				App.RespondWithError("Device discovery failed");
				return;
			}

			this.App.Respond("photosensorOffset:updateShowSpinner", new { show = false, accessPointId });
			this.App.Respond("photosensorOffset:updateOffsetDevicesList", poList);
			this.App.FireLogData("photosensorOffset:updateOffsetDevicesList", JsonConvert.SerializeObject(poList, Formatting.Indented));
		}

		/// <summary>
		/// Saves devices whose offset settings have changed
		/// </summary>
		/// <param name="accessPointId">The access point the device is on</param>
		/// <param name="photocellId">The daylight sesnor</param>
		/// <param name="pole">The pole of the daylight sensor</param>
		/// <param name="offsetChanges">An object set containing settings changes</param>
		/// <param name="previouslySuccessfulDevices">A set of devices that can be ignored</param>
		/// <returns>Nothing</returns>
		public async Task SaveOffsetDevices(Guid accessPointId, string photocellId, int pole, List<PhotosensorOffset> offsetChanges, List<String> previouslySuccessfulDevices)
		{
			var client = await this.App.GetAccessPointClientAsync(accessPointId, true).ConfigureAwait(false);
			var devicesList = await client.GetZoneDevicesAsync(forceRefresh: true, includeLightLevel50mSSamples: false).ConfigureAwait(false);
			// On a retry the progress total is the count of changes still to write; with nothing
			// left to write the total is zero, but no progress is sent because every change is
			// skipped.
			var totalPossibleProgress = offsetChanges.Count(o => !previouslySuccessfulDevices.Contains(o.DeviceId));
			var currentProgress = 0;
			var successfulDevices = new List<string>();
			var failedDevices = new List<string>();

			foreach (var offsetItem in offsetChanges)
			{
				var device = devicesList.FirstOrDefault(dvc => { return dvc.DeviceId.ToString() == offsetItem.DeviceId; });
				var settings = SettingsHelper.GetDualZoneSettings(GetBinaryOffset(offsetItem.DimValue, device.DefaultSettingsPayload.GetValues().FirstOrDefault(p => p.Type == SettingType.LightLevel)));

				// Devices that already succeeded in an earlier attempt are skipped and do not
				// advance progress.
				if (previouslySuccessfulDevices != null && !previouslySuccessfulDevices.Contains(device.DeviceId.ToString()))
				{
					try
					{
						// The payload is replaced before the write, so the cached device holds the
						// new value even when the write fails.
						device.DefaultSettingsPayload = GetDefaultSettings(device.DefaultSettingsPayload, settings, offsetItem.Pole);
						await client.WriteDefaultSettingAsync(device.DeviceId, device.DefaultSettingsPayload, true).ConfigureAwait(false);
						successfulDevices.Add(device.DeviceId.ToString());
					}
					catch (nLight.SensorNet.Packets.NoPacketResponseReceivedException)
					{
						failedDevices.Add(device.DeviceId.ToString());
					}
					currentProgress++;
					NotifyProgress(accessPointId, currentProgress, totalPossibleProgress, failedDevices, successfulDevices);
				}
			}
		}

		private int GetBinaryOffset(int dimValue, SettingValue settingValue)
		{
			// Reverses the percentage text mapping, so 20 is matched against the option "20%".
			return settingValue.Field.Options.FirstOrDefault(p => p.Text == dimValue + "%").BinaryValue;
		}

		private static SettingsPayload GetDefaultSettings(SettingsPayload originalPayload, BehaviorsController.SettingsPlan newValues, int pole)
		{
		    var originalValues = originalPayload.GetValues();

			for (var i = 0; i < originalValues.Count; i++)
			{
				var value = originalValues[i];
				// Only light level values on the chosen pole change; the other pole and settings
				// keep their original values.
				if (value.Encoding == SettingEncoding.LightLevel && value.PoleNumber == pole)
				{
					originalValues[i] = (SettingValue)SettingsHelper.ReplicateWithNewValue(value, newValues[value.Type]);
				}
			}
			return SettingsPayload.FromValues(originalPayload.Namespace, originalPayload.SettingFormatKey, originalValues);
		}

		private void NotifyProgress(Guid accessPointId, int currentProgress, int totalProgressPossible, List<string> failedDevices, List<string> successfulDevices)
		{
			// Guards the percentage division against a zero total.
			Condition.Requires(totalProgressPossible, "totalProgressPossible").IsGreaterThan(0);
			bool isComplete = currentProgress == totalProgressPossible;
			// Integer division truncates: 1 of 3 reports 33.
			int percentComplete = (currentProgress * 100) / totalProgressPossible;

			this.App.Respond("photosensorOffset:progressSaving",
							new
							{
								accessPointId = accessPointId,
								isComplete = isComplete,
								percentComplete = percentComplete,
								isFailed = false,
								failedDevices = failedDevices,
								successfulDevices = successfulDevices
							});
		}
    }
}
