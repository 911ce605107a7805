/*
 * A plain mutable record of one device and its capabilities; every property keeps its type default
 * until set.
 */
using System.Runtime.CompilerServices;

namespace ZalviRen.nLight
{
    public class Device
    {
        public string DeviceID { get; set; }

        public int PoleNumber { get; set; }

        public string DeviceModelName { get; set; }

        public bool IsIdentitySupport { get; set; }

        public bool IsDimmable { get; set; }

        public ControlState DimState { get; set; }
    }
}
