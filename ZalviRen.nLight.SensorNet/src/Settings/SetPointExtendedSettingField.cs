namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// SetPoint over the extended tens digit, which adds 0 to 4 fc with tenths.
    /// </summary>
    public class SetPointExtendedSettingField : SetPointSettingField
    {
        public SetPointExtendedSettingField()
            : base(SettingEncoding.SetPoint_Extended, new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 10, 11, 12, 13, 14, 15 })
        {
        }
    }
}
