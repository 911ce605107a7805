namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// A button's action as a ButtonAction_WithDisable option (0 Default, 1 Scene Control,
    /// 2 WallPod, 3 Sweep, 4 Broadcast Analog Input, 5 Disabled). Other versions call the
    /// default Off and the broadcasting wall pod action Toggle.
    /// </summary>
    public enum ButtonAction
    {
        None = 0,
        Off = None,
        Scene = 1,
        Toggle = 2,
        Unlock = 3,
        SceneSelector = 4,
        Disabled = 5
    }
}
