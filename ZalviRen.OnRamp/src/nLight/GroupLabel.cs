/*
 * Groups device labels under a model name, with a count that starts at 0; Devices stays null until
 * assigned.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZalviRen.nLight
{
    public class GroupLabel
    {
        public GroupLabel()
        {
            this.DeviceCount = 0;
        }

        public string ModelName { get; set; }

        public int DeviceCount { get; set; }

        public List<DeviceLabel> Devices { get; set; }
    }
}
