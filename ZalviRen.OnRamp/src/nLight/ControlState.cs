/*
 * Three-step control level with default values Off 0, Intermediate 1, On 2.
 */
namespace ZalviRen.nLight
{
    public enum ControlState
    {
        Off,
        Intermediate,
        On
    }
}
