/*
 * A pole grouping of devices inside a scene, with a dimming value that defaults to 100.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZalviRen.nLight
{
    public class DevicePoles
    {
        /// <summary>
        /// Only the id is required. For example, new DevicePoles(2) gives dimming 100, not a scene
        /// test, not selected, PolesCount 0 and an empty device list, while ChannelNumber stays 0.
        /// </summary>
        public DevicePoles(int devicePoleID, int dimmingValue = 100, bool isSceneTest = false, bool isSelected = false)
        {
            this.IsSceneTest = isSceneTest;
            this.DevicePoleID = devicePoleID;
            this.PolesCount = 0;
            this.Devices = new List<Device>();
            this.DimmingValue = dimmingValue;
            this.IsSelected = isSelected;
        }

        public bool IsSceneTest { get; set; }

        public int DevicePoleID { get; set; }

        public int PolesCount { get; set; }

        public List<Device> Devices { get; set; }

        public int DimmingValue { get; set; }

        public bool IsSelected { get; set; }

        public int ChannelNumber { get; set; }
    }
}
