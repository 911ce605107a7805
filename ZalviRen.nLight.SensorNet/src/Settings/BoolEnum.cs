namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// A one-bit setting value. ButtonEnabled holds True (1) when the button is disabled.
    /// </summary>
    public enum BoolEnum
    {
        False = 0,
        True = 1
    }
}
