/*
 * Blink codes a bridge port reports, numbered by position from 0 (NoActivity) to 8
 * (DevicesConnectedBetweenBridges). Each carries a Display description text.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Status
{
    public enum BridgePortBlinkCode
    {
        [Display(Description = "No Activity")]
        NoActivity,
        [Display(Description = "Polling downstream devices")]
        PollingDownstreamDevices,
        [Display(Description = "Upstream port")]
        UpstreamPort,
        [Display(Description = "Commissioning tool connected")]
        CommissioningToolConnected,
        [Display(Description = "Polling downstream bridges")]
        PollingDownstreamBridges,
        /// <summary>
        /// From here on, each description begins with "Error:"; these members take codes 5 to 8 by
        /// position.
        /// </summary>
        [Display(Description = "Error: Too many adds/deletes (reset bridge)")]
        TooManyAddsDeletes,
        [Display(Description = "Error: Local loop")]
        LocalLoop,
        [Display(Description = "Error: Non-local loop")]
        NonLocalLoop,
        [Display(Description = "Error: Devices connected between bridges")]
        DevicesConnectedBetweenBridges
    }
}
