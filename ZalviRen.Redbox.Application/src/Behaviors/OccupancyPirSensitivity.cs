/*
 * PIR sensitivity runs from Low 0 to High 2, and NotSupported is -1.
 */
namespace ZalviRen.Redbox.Application.Behaviors
{
    public enum OccupancyPirSensitivity
    {
        NotSupported = -1,
        Low = 0,
        Medium = 1,
        High = 2
    }
}
