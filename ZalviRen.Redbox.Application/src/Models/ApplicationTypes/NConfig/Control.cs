/*
 * Holds a control's dimming value, dim state and poles. A new control starts Off at DimValue 100
 * with an empty, non-null pole list.
 */
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class Control
    {
        public Control()
        {
            DimState = ControlState.Off;
            DevicePoles = new List<ControlPole>();
            DimValue = 100;
        }

        public List<ControlPole> DevicePoles { get; set; }

        public double DimValue { get; set; }

        public bool IsAverage { get; set; }

        public ControlState DimState { get; set; }
    }
}
