/*
 * Writes firmware major and minor numbers into a JSON details string when the text does not
 * already show them, and returns whether anything changed. Blank input is treated as an empty
 * object, so both fields get added.
 */
using System;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Helpers.CLS
{
    public static class ClsDeviceFirmware
    {
        public static bool TryUpdateFirmware(string details, int major, int minor, out string updatedDetails)
        {
            var rUpdate = false;
            if (string.IsNullOrWhiteSpace(details))
            {
                details = "{}";
            }
            updatedDetails = details;
            try
            {
                dynamic deviceFirmware = JsonConvert.DeserializeObject<object>(details);

                // The pattern allows no space after the colon and forbids a following digit or
                // dot. So for major 5, the text "rawFirmwareMajor":51 or :5.0 is not a match, and
                // the field is rewritten.
                if (!Regex.IsMatch(details, $"\"rawFirmwareMajor\":{major}(?![\\d.])"))
                {
                    deviceFirmware.rawFirmwareMajor = major;
                    rUpdate = true;
                }

                if (!Regex.IsMatch(details, $"\"rawFirmwareMinor\":{minor}(?![\\d.])"))
                {
                    deviceFirmware.rawFirmwareMinor = minor;
                    rUpdate = true;
                }

                if (rUpdate)
                {
                    updatedDetails = JsonConvert.SerializeObject(deviceFirmware);
                }
            }
            catch
            {
                // Do nothing on fail, we can't update the details.
            }

            return rUpdate;
        }
    }
}
