/*
 * Groups device labels under one model name. The constructor only zeroes DeviceCount, so Devices
 * stays null until assigned, and the count is set separately from the list.
 */
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class GroupLabel
    {
        public GroupLabel()
        {
            DeviceCount = 0;
        }

        public string ModelName { get; set; }

        public int DeviceCount { get; set; }

        public List<DeviceLabel> Devices { get; set; }
    }

    public class DeviceLabel
    {
        public nLight.Ids.DeviceId DeviceId { get; set; }

        public string Label { get; set; }

        public bool IsIdentitySupport { get; set; }
    }
}
