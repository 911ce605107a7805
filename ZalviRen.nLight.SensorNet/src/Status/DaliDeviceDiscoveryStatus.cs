/*
 * Discovery steps in listed order, numbered 0 to 3 by position, each with a Display description.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Status
{
    public enum DaliDeviceDiscoveryStatus
    {
        [Display(Description = "Initializing IO")]
        InitializingIO,
        [Display(Description = "Discovering devices")]
        DiscoveringDevices,
        [Display(Description = "Discovering Vertex sensors")]
        DiscoveringVertexSensors,
        [Display(Description = "Discovery completed")]
        DiscoveryCompleted
    }
}
