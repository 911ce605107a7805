namespace ZalviRen.nLight.SensorNet
{
    /// <summary>
    /// Zero is PacketsRemain; the members after it take consecutive values, so reordering renumbers
    /// all of them.
    /// </summary>
    public enum VersionType
    {
        PacketsRemain = 0,
        Application,
        Bootloader,
        LoaderLoader,
        SecondaryLoader,
        SecondaryApplication,
        LEDCodeLoader,
        LEDCodeApplication,
        VertexLoader,
        VertexApplication,
        AirRev3Loader,
        AirRev3Application,
        BluetoothRev3Loader,
        BluetoothRev3Application,
        MAXZONM5,
        STM32L07
    }
}
