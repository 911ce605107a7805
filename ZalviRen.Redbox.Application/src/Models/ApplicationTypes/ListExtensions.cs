/*
 * Lookup helpers over device sequences: each returns the first matching device in enumeration
 * order, or the default value when none matches or the sequence is empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    public static class ListExtensions
    {
        public static Device FindDeviceWithId(this IEnumerable<Device> devices, string targetId)
        {
            // Uses ordinal string equality, so a null targetId matches a device whose CloudId is
            // null.
            return devices.FirstOrDefault(dev => dev.CloudId == targetId);
        }

        public static Device FindDimmableDevice(this IEnumerable<Device> devices)
        {
            return devices.FirstOrDefault(dev => dev.IsDimmable);
        }
    }
}
