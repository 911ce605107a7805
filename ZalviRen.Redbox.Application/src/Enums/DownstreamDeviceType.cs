/*
 * None is -1, so a default-initialized value of 0 means Vertex.
 */
namespace ZalviRen.Redbox.Application.Enums
{
    public enum DownstreamDeviceType
    {
        None = -1,
        Vertex = 0,
        Meter = 1
    }
}
