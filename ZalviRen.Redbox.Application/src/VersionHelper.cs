/*
 * Picks Redbox firmware types from a map of reported versions: whether a Unipack version is
 * present decides between internal and external images, and the external application generation is
 * chosen from the ExtApplication keys.
 */
using ZalviRen.nLight;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application
{
    public static class VersionHelper
    {
        public enum FirmwareCategory
        {
            Application,
            Ble,
        }

        public static RedboxFirmwareType GetFirmwareType(Dictionary<VersionType, NumericVersion> firmwareVersions, FirmwareCategory firmwareCategory)
        {
            var hasUnipack = firmwareVersions.ContainsKey(VersionType.Unipack);

            switch (firmwareCategory)
            {
                case FirmwareCategory.Application:
                    return hasUnipack ? RedboxFirmwareType.ExternalApplication : RedboxFirmwareType.InternalApplication;
                default:
                    // Every category other than Application takes this branch, which covers Ble.
                    return hasUnipack ? RedboxFirmwareType.ExternalBle : RedboxFirmwareType.InternalBle;
            }
        }

        public static bool TryGetExtFirmwareType(Dictionary<VersionType, NumericVersion> firmwareVersions, out RedboxFirmwareType? firmwareType)
        {
            firmwareType = null;
            // ExtApplication2 is checked first, so when both keys exist the result is
            // ExternalApplication2; with neither, the method returns false and firmwareType stays
            // null.
            if (firmwareVersions.ContainsKey(VersionType.ExtApplication2))
            {
                firmwareType = RedboxFirmwareType.ExternalApplication2;
            }
            else if (firmwareVersions.ContainsKey(VersionType.ExtApplication))
            {
                firmwareType = RedboxFirmwareType.ExternalApplication1;
            }

            return firmwareType != null;
        }
    }
}
