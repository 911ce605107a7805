namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// The ButtonEnabled setting, which tells whether the button is disabled: option 1 ("Yes")
    /// disables it. The values match <see cref="SwitchBroadcasting"/>, which it is rewritten to.
    /// </summary>
    public enum ButtonEnabled
    {
        Disabled = 1,
        Enabled = 2
    }
}
