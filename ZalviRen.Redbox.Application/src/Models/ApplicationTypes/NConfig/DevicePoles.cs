/*
 * Mutable model for one pole of a device in a scene, holding its dimming value, selection and
 * scene-test flags and a list of Device entries; each Scenes object keeps a list of these.
 */
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class DevicePoles
    {
        public DevicePoles(int devicePoleID, int dimmingValue = 0, bool isSceneTest = false, bool isSelected = false)
        {
            IsSceneTest = isSceneTest;
            DevicePoleID = devicePoleID;
            // PolesCount always starts at zero and ChannelNumber keeps its default of zero, since
            // the constructor does not set them from arguments; callers must assign both
            // afterwards.
            PolesCount = 0;
            Devices = new List<Device>();
            DimmingValue = dimmingValue;
            IsSelected = isSelected;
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
