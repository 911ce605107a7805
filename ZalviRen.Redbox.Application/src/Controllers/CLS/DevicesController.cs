/*
 * Copies an incoming device's label and details onto the stored device with the same cloud id,
 * then onto every other stored device with the same MAC id. Details are replaced as a whole, but
 * the stored "history" entry is carried over. If that merge throws, the error is logged and
 * reported to analytics, and only the label is saved and copied.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;

namespace ZalviRen.Redbox.Application.Controllers.CLS
{
    public class DevicesController : BaseController
    {
        static readonly ILog Log = LogProvider.For<SitesController>();


        public DevicesController(App app) : base(app) 
        {

        }

        /// <summary>
        /// Update a device
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public async Task Update(Device device)
        {
            var deviceId = device.CloudId;

            AppAnalytics.TrackEvent(new Dictionary<string, string> { { "deviceKey", deviceId } });

            // Expects one stored device with this cloud id; SingleOrDefault throws if several
            // match.
            var deviceToUpdate = Models.Devices.SingleOrDefault(d => d.CloudId == deviceId);
            deviceToUpdate.Label = device.Label;
            var detailsUpdated = false;
            try
            {
                var currentDetails = JsonConvert.DeserializeObject<Dictionary<string, object>>(deviceToUpdate.Details);
                var newDetails = JsonConvert.DeserializeObject<Dictionary<string, object>>(device.Details);
                // JSON text "null" deserializes to null, so an empty dictionary is used and only
                // the carried-over history remains.
                if(newDetails == null)
                {
                    newDetails = new Dictionary<string, object>();
                }
                
                // Preserve the "history" field. Overwrite everything else.
                newDetails["history"] = currentDetails["history"];
                deviceToUpdate.Details = JsonConvert.SerializeObject(newDetails);
                detailsUpdated = true;
            }
            catch (JsonException e)
            {
                AppAnalytics.TrackException(e, $"Failed to parse device details {deviceId}");
                Log.Error($"Device details {deviceId} JSON error: {e}");
            }
            catch (Exception e)
            {
                AppAnalytics.TrackException(e, $"Failed to parse device details {deviceId}");
                Log.Error($"Device details {deviceId} error: {e}");
            }
            

            await Models.Devices.UpdateAsync(deviceToUpdate, false).ConfigureAwait(false);

            // Find any other devices with the same MAC Id but different cloud id.
            // All other devices must have the same data applied.
            var conflictingDevices = Models.Devices.Where(d => d.MacId == deviceToUpdate.MacId && d.CloudId != deviceId);
            // Each device sharing the MAC id always gets the label, but gets the details only when
            // the merge above succeeded.
            foreach(var conflictingDevice in conflictingDevices)
            {
                conflictingDevice.Label = deviceToUpdate.Label;
                if (detailsUpdated)
                {
                    conflictingDevice.Details = deviceToUpdate.Details;
                }
                await Models.Devices.UpdateAsync(conflictingDevice, false).ConfigureAwait(false);
            }
            
        }

    }
}
