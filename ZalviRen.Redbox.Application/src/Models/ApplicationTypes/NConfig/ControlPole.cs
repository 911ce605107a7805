using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class ControlPole
    {
        public ControlPole()
        {
            Devices = new List<Device>();
            // Poles default to full dimming, 100, with no devices.
            DimmingValue = 100;
        }

        public int ControlPoleID { get; set; }

        public List<Device> Devices { get; set; }

        public double DimmingValue { get; set; }

        public ControlState DimState { get; set; }

        /// <summary>
        /// A channel number selects a single pole on a canopy fixture.
        /// </summary>
        public int ChannelNumber { get; set; }//Used to dim individual poles on canopy

        public bool IsAverage { get; set; }//Used to dim low/high canopy poles
    }
}
