using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;

namespace ZalviRen.Redbox.Application.Controllers
{
    /// <summary>
    /// Orders the devices of a group by their place on the group's map.
    /// </summary>
    public static class DeviceListExtensions
    {
        /// <summary>
        /// Returns the devices nearest first to the device at the given address, by the squared
        /// distance between their group coordinates (the same measure as
        /// BaseController.GetAddressOfShortestLongestDistance). That device comes first; devices at
        /// equal distance keep their order in the list. The address must belong to one of the
        /// devices.
        /// </summary>
        public static List<Device> DevicesSortedByDistanceFromAddress(this List<Device> devices, NetworkAddress address)
        {
            var origin = devices.First(d => d.NetworkAddress == address);

            return devices.OrderBy(d =>
            {
                var xDistance = d.GroupCoordinates.X - origin.GroupCoordinates.X;
                var yDistance = d.GroupCoordinates.Y - origin.GroupCoordinates.Y;
                return xDistance * xDistance + yDistance * yDistance;
            }).ToList();
        }
    }
}
