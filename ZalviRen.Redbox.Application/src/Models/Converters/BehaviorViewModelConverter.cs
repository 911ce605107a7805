/*
 * Writes a BehaviorViewModel as JSON containing its group key and a fixed list of six progress
 * reports, each with a name, progress and numeric status. The converter is write-only, so reading
 * such JSON throws NotSupportedException. WriteJson copies the view model's reports and key sets
 * into locals first. It then builds anonymous objects whose member names become the JSON keys.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ZalviRen.Redbox.Application.Models.ViewModels;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.Converters
{
    public class BehaviorViewModelConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(BehaviorViewModel).GetTypeInfo().IsAssignableFrom(objectType.GetTypeInfo());
	    }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The cast throws InvalidCastException for anything that is not a BehaviorViewModel,
            // and CanConvert keeps other types away.
            var obj = (BehaviorViewModel)value;

            var detectReport = obj.DetectSettingsChanges;
            var recoverReport = obj.RecoverGroup;
            var saveReport = obj.SaveSettings;
            var saveBatteryPoweredReport = obj.SaveBatteryPoweredSettings;
            var uploadToEdgeReport = obj.UploadToEdgeDevice;
            var saveGroupTableReport = obj.SaveGroupTable;
            var batteryPoweredDevicesKeys = obj.BatteryPoweredDevicesKeys;
            var deviceKeys = obj.DeviceKeys;
            var deviceGroupTableKeys = obj.DeviceGroupTableKeys;

            // The list runs recover, detect, save, battery-powered save, group-table save, then
            // upload, which is not the order of the locals above. Only the three save reports
            // carry a DeviceKeys object with failed and succeeded keys.
            serializer.Serialize(writer,
                new
                {
	                GroupKey = obj.GroupKey,
					ProgressReports = new List<object>
					{
						new
						{
							// Status is cast to int so the JSON holds the enum's numeric value
							// rather than its name.
							Name = recoverReport.Name,
							Progress = recoverReport.Progress,
							Status = (int)recoverReport.Status
						},
						new
						{
							Name = detectReport.Name,
							Progress = detectReport.Progress,
							Status = (int)detectReport.Status
						},	 
						new
						{
							Name = saveReport.Name,
							Progress = saveReport.Progress,
							Status = (int)saveReport.Status,	
							DeviceKeys = new
							{
								FailedKeys = deviceKeys.FailedKeys,
								SucceededKeys = deviceKeys.SucceededKeys
							}
						},
						new
						{
							Name = saveBatteryPoweredReport.Name,
							Progress = saveBatteryPoweredReport.Progress,
							Status = (int)saveBatteryPoweredReport.Status,	
							DeviceKeys = new
							{
								FailedKeys = batteryPoweredDevicesKeys.FailedKeys,
								SucceededKeys = batteryPoweredDevicesKeys.SucceededKeys
							}
						},
						new
						{
							Name = saveGroupTableReport.Name,
							Progress = saveGroupTableReport.Progress,
							Status = (int)saveGroupTableReport.Status,
							DeviceKeys = new
							{
								FailedKeys = deviceGroupTableKeys.FailedKeys,
								SucceededKeys = deviceGroupTableKeys.SucceededKeys
							}
						},
						new
						{
							Name = uploadToEdgeReport.Name,
							Progress = uploadToEdgeReport.Progress,
							Status = (int)uploadToEdgeReport.Status
						}
					}
                });
        }
    }
}
