/*
 * Scene configuration for one device, identified by its DeviceId and name, with a list of Scenes.
 * It also has an optional source DeviceId, an IsCopied flag and an IsChecked flag.
 */
using ZalviRen.nLight.Ids;
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class SceneDevice
    {
        public SceneDevice(DeviceId deviceID, string deviceName)
        {
            DeviceID = deviceID;
            DeviceName = deviceName;
            Scenes = new List<Scenes>();
            IsCopied = false;
            // A new device starts with IsCopied false, no SourceDeviceID and IsChecked false.
            SourceDeviceID = null;
        }

        public DeviceId DeviceID { get; private set; }
        public string DeviceName { get; private set; }
        public List<Scenes> Scenes { get; set; }
        public DeviceId? SourceDeviceID { get; set; }
        public bool IsCopied { get; set; }
        public bool IsChecked { get; set; }
    }
}
