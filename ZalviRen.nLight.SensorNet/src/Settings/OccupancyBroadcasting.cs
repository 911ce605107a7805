/*
 * Enabled is code 2 and Disabled code 1, so a default 0 matches neither.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum OccupancyBroadcasting
    {
        Enabled = 2,
        Disabled = 1
    }
}
