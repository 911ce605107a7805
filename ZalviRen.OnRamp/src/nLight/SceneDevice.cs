/*
 * Holds one device's list of scenes, with the id and name fixed at construction and copy tracking
 * kept in IsCopied and SourceDeviceID.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ZalviRen.nLight
{
    public class SceneDevice
    {
        /// <summary>
        /// A new instance has no scenes, is not copied and has an empty source id, while IsChecked
        /// keeps its default false.
        /// </summary>
        public SceneDevice(string deviceID, string deviceName)
        {
            this.DeviceID = deviceID;
            this.DeviceName = deviceName;
            this.Scenes = new List<Scenes>();
            this.IsCopied = false;
            this.SourceDeviceID = "";
        }

        public string DeviceID { get; private set; }

        public string DeviceName { get; private set; }

        public List<Scenes> Scenes { get; set; }

        public string SourceDeviceID { get; set; }

        public bool IsCopied { get; set; }

        public bool IsChecked { get; set; }


    }
}
