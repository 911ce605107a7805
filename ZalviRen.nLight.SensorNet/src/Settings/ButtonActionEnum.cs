namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// ButtonAction_WithDisable values; option 5 is "Disabled".
    /// </summary>
    public enum ButtonActionEnum
    {
        Disable = 5
    }
}
