/*
 * Names the two switch broadcasting codes, each with a second alias name.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum SwitchBroadcasting
    {
        /// <summary>
        /// Enabled is 2 and Disabled is 1, so no member has the value 0.
        /// </summary>
        Enabled = 2,
        Disabled = 1,
        BroadcastingEnabled = Enabled,
        BroadcastingDisabled = Disabled
    }
}
