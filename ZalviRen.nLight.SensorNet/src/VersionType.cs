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
        STM32L07,
        Extended,
        ExtApplication,
        ExtApplication2,
        Unipack,

        /// <summary>
        /// No version type; never written as a key.
        /// </summary>
        Invalid = 0xFF,

        /// <summary>
        /// Names other versions use for the images above: the application, the BLE stack (the
        /// secondary application), the rev 3 AIR and Bluetooth images and the external images.
        /// </summary>
        ApplicationVersion = Application,
        AppFirmware = Application,
        FirmwareAppVersion = Application,
        AppImage = Application,
        AppAssembly = Application,
        BleStackVersion = SecondaryApplication,
        BleStackFirmware = SecondaryApplication,
        FirmwareBleVersion = SecondaryApplication,
        BleController = SecondaryApplication,
        BldAssembly = SecondaryApplication,
        Res7Rev3App = AirRev3Application,
        AppFirmwareRev3 = AirRev3Application,
        FirmwareAppVersion_v3 = AirRev3Application,
        Res7Rev3Ble = BluetoothRev3Application,
        BleStackFirmwareRev3 = BluetoothRev3Application,
        FirmwareBleVersion_v3 = BluetoothRev3Application,
        MaxzonM5Version = MAXZONM5,
        FirmwareMaxzonM5Version = MAXZONM5,
        Stm32L07Version = STM32L07,
        FirmwareSTM32L07Version = STM32L07,
        AppAssemblyExtended = Extended
    }
}
