/*
 * Holds the dimming state of one control and its poles; a new instance starts Off at DimValue
 * 100.0, with an empty pole list and IsAverage false.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZalviRen.nLight
{
    public class Control
    {
        public Control()
        {
            this.DimState = ControlState.Off;
            this.DevicePoles = new List<ControlPole>();
            DimValue = 100.0;
        }

        public List<ControlPole> DevicePoles { get; set; }

        public double DimValue { get; set; }

        public bool IsAverage { get; set; }

        public ControlState DimState { get; set; }
    }
}
