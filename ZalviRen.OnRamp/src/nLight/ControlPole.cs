/*
 * One pole of a control and its devices. It starts at DimmingValue 100.0 with an empty device
 * list, while the id, channel and DimState keep their type defaults.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZalviRen.nLight
{
    public class ControlPole
    {
        public ControlPole()
        {
            this.Devices = new List<Device>();
            this.DimmingValue = 100.0;
        }

        public int ControlPoleID { get; set; }

        public List<Device> Devices { get; set; }

        public double DimmingValue { get; set; }

        public ControlState DimState { get; set; }

        public int ChannelNumber { get; set; }

        public bool IsAverage { get; set; }
    }
}
