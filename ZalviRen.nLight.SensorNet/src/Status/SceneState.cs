/*
 * Scene states numbered 0 to 3; default reads as Disabled.
 */
namespace ZalviRen.nLight.SensorNet.Status
{
    public enum SceneState
    {
        Disabled,
        Active,
        Idle,
        Error
    }
}
