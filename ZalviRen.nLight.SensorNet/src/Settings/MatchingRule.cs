using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Decides from a format key's defines (SCHEME, MASK, SETTINGS_VERSION and the device symbols)
    /// whether a rule applies to that device.
    /// </summary>
    public delegate bool MatchingRule(DefaultDictionary<string, int> defines);
}
