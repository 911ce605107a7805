namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Rewrites a virtual SetPoint of the original format into the extended format and back. The
    /// original tens codes are a subset of the extended ones, so the upgrade keeps the value; the
    /// way back drops the fraction of the extended-only codes.
    /// </summary>
    public class SetPointUpgradeTransform : OneToOneSettingTransformWithInverse
    {
        public SetPointUpgradeTransform()
            : base(SettingEncoding.SetPoint_Original, SettingEncoding.SetPoint_Extended)
        {
        }

        protected override SettingValue Run(SettingValue val)
        {
            return new SimpleSettingValue(DstEncodings[0], val.PoleNumber, val.GetValueInt32());
        }

        protected override SettingValue RunInverse(SettingValue val)
        {
            var actual = SetPointCombinationTransform.GetActualValues(val.GetValueInt32(), false);
            return new SimpleSettingValue(SrcEncodings[0], val.PoleNumber, SetPointCombinationTransform.GetVirtualValue(actual));
        }
    }
}
