using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.Redbox.Application.Behaviors.NConfig
{
    /// <summary>
    /// Setting encodings of scene selectors that tell whether a pole broadcasts: Energi is the
    /// button mode encoding 2004 and Sdx the enable encoding 172 of an SDX scene selector's last
    /// pole.
    /// </summary>
    public static class EncodingType
    {
        public const SettingEncoding Energi = (SettingEncoding)2004;
        public const SettingEncoding Sdx = (SettingEncoding)172;
    }
}
