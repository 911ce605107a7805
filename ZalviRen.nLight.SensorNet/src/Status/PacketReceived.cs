/*
 * No is 0, DestinationKnown 1 and DestinationUnknown 2; both 1 and 2 describe as Yes.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Status
{
    public enum PacketReceived
    {
        [Display(Description = "No")]
        No,
        [Display(Description = "Yes")]
        DestinationKnown,
        [Display(Description = "Yes (but destination is unknown)")]
        DestinationUnknown
    }
}
