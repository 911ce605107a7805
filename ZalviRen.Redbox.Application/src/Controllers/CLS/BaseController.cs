/*
 * Base class for CLS controllers that sends responses on routes prefixed with the CLS aspect
 * prefix from Models.PrefixByAspect. It also chooses one device from a list of duplicates by
 * comparing the history entries parsed from each device's Details.
 */
using ZalviRen.Redbox.Application.Controllers.Common;
using ZalviRen.Redbox.Application.Enums;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models.ApplicationTypes.CLS;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application.Controllers.CLS
{
    public abstract class BaseController : CommonBaseController
    {
        public BaseController(App app) : base(app) { }

        protected void Respond(string responseRoute, object value)
        {
            // For example, responseRoute "alert" becomes the CLS prefix followed by "alert" before
            // it reaches App.Respond.
            var prefixedRoute = Models.PrefixByAspect[ApplicationAspect.CLS] + responseRoute;
            App.Respond(prefixedRoute, value);
        }

        protected void Respond(string responseRoute)
        {
            // Sends the route with a null value.
            Respond(responseRoute, null);
        }

        [Obsolete("Before release, must be removed before release and add all the error strings in the frontend!")]
        protected void RespondWithError(string errorMessage)
        {
            // The message is wrapped in an object with a single "error" property and sent on the
            // "alert" route.
            var error = new { error = errorMessage };
            Respond("alert", error);
        }

        protected Device GetBestDuplicateDevice(List<Device> devices)
        {
            // An empty list yields null.
            if (!devices.Any()) return null;

            var bestMatch = devices.First();

            // A device's peak is the highest Number among its history entries, or 0 when it has
            // none.
            Func<List<DeviceHistoryEntry>, int> getPeakWindowNumber = (entries) =>
            {
                return entries.Count <= 0 ? 0 : entries.Max(e => e.Number);
            };

            DeviceHistoryEntry.TryParseDeviceHistory(bestMatch.Details, out List<DeviceHistoryEntry> dhe, out _);
            int bestPeakWindow = getPeakWindowNumber(dhe);

            foreach (var device in devices.Skip(1))
            {
                DeviceHistoryEntry.TryParseDeviceHistory(device.Details, out List<DeviceHistoryEntry> deviceDhe, out _);
                int devicePeakWindow = getPeakWindowNumber(deviceDhe);

                // The comparison is strict, so on a tie the earlier device wins: peaks 3, 5, 5
                // select the second device.
                if (devicePeakWindow > bestPeakWindow)
                {
                    bestPeakWindow = devicePeakWindow;
                    bestMatch = device;
                };
            }

            return bestMatch;
        }
    }
}
