namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// SetPoint over the original tens digit (0 to 200 fc, Disable).
    /// </summary>
    public class SetPointOriginalSettingField : SetPointSettingField
    {
        public SetPointOriginalSettingField()
            : base(SettingEncoding.SetPoint_Original, new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 10 })
        {
        }
    }
}
