namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// The child setting applies when the parent setting holds (or, with applicableIf false, does
    /// not hold) the parent value.
    /// </summary>
    public class SettingApplicabilityCondition
    {
        public SettingApplicabilityCondition(SettingType parentType, int parentValue, SettingType childType, bool applicableIf)
        {
            ParentType = parentType;
            ParentValue = parentValue;
            ChildType = childType;
            ApplicableIf = applicableIf;
        }

        public SettingType ParentType { get; private set; }
        public int ParentValue { get; private set; }
        public SettingType ChildType { get; private set; }
        public bool ApplicableIf { get; private set; }
    }
}
