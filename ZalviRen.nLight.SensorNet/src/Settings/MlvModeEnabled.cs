/*
 * Names two codes, No as 1 and Yes as 3; 0 and 2 are unnamed.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum MlvModeEnabled
    {
        No = 1,
        Yes = 3
    }
}
