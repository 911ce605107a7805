namespace ZalviRen.nLight.SensorNet.Packets
{
    /// <summary>
    /// Which settings block a field or payload belongs to. Default settings are the standard
    /// (per profile) block and master settings the one-per-device block, so the names of the
    /// other versions share their values. ProductSpecific and nLightCompressed name the blocks of
    /// devices whose settings are not in the scheme/mask format.
    /// </summary>
    public enum DataFieldNamespace
    {
        None = 0,
        StandardSettings = 1,
        DefaultSettings = StandardSettings,
        Default = StandardSettings,
        MasterSettings = 2,
        Master = MasterSettings,
        GlobalSettings = 3,
        ProductSpecific = 4,
        nLightCompressed = 5,
    }
}
