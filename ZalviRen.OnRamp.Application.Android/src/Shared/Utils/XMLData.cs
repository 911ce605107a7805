/*
 * Holds the element names used in the XML data log, and maps the event ids that App raises through
 * LogData to those names. LogDataXml builds its skeleton from these names and finds the section to
 * update with GetXMLId.
 */
namespace ZalviRen.OnRamp.Application.Shared.Utils
{
    public static class XMLData
    {
        public const string nConfigData = "nConfigData";
        public const string AccessPointData = "AccessPointData";
        public const string DeviceData = "DeviceData";
        public const string ControlData = "ControlData";
        public const string BehaviorsData = "BehaviorsData";
        public const string TrimData = "TrimData";
        public const string PhotosensorData = "PhotosensorData";
        public const string PhotosensorSelectedData = "PhotosensorSelectedData";
        public const string PhotosensorOffsetData = "PhotosensorOffsetData";
        public const string SceneData = "SceneData";

        /// <summary>
        /// Matching is exact and case-sensitive. For example, "behaviors" maps to BehaviorsData and
        /// "zone:discoveryComplete" maps to DeviceData. An unknown or null id returns null, and
        /// LoadData then changes nothing. The last case is keyed by the element name itself. No id
        /// maps to TrimData, so LoadData leaves that section empty.
        /// </summary>
        public static string GetXMLId(string id)
        {
            string xmlId = null;
            switch (id)
            {
                case "accessPoints": xmlId = XMLData.AccessPointData; break;
                case "zone:discoveryComplete": xmlId = XMLData.DeviceData; break;
                case "controlsLoaded": xmlId = XMLData.ControlData; break;
                case "sceneControlsLoaded": xmlId = XMLData.SceneData; break;
                case "behaviors": xmlId = XMLData.BehaviorsData; break;
                case "photosensorOffset:updateOffsetDevicesList": xmlId = XMLData.PhotosensorOffsetData; break;
                case "photocellAdjustments": xmlId = XMLData.PhotosensorData; break;
                case XMLData.PhotosensorSelectedData: xmlId = XMLData.PhotosensorSelectedData; break;
            }
            return xmlId;
        }
    }
}
