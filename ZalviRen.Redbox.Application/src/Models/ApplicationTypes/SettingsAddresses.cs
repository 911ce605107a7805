using ZalviRen.nLight.SensorNet.Settings;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes
{
    /// <summary>
    /// The setting encodings whose presence in a device's settings tells which trims and
    /// occupancy or photocell options the device supports.
    /// </summary>
    public static class SettingsAddresses
    {
        public const SettingEncoding DimDigitalTrim = SettingEncoding.TrimDigitalHighEnd;
        public const SettingEncoding DimLowTrim = SettingEncoding.TrimVoltageHighEnd;
        public const SettingEncoding PCDTrim = SettingEncoding.TrimPrecisionHighEnd;
        public const SettingEncoding PCD277Trim = SettingEncoding.TrimPrecisionHighEnd277;
        public const SettingEncoding PirSensitivity = SettingEncoding.OccupancyPirSensitivity;
        public const SettingEncoding OpenOffice = SettingEncoding.MaintainDimOpenOfficeLocal;
        public const SettingEncoding OccFadeTime = SettingEncoding.FadeOffTime;
        public const SettingEncoding OccDimTime = SettingEncoding.IdleTimeUntilDim_nLight;
        public const SettingEncoding PhotocellOffset = SettingEncoding.AutoSetPoint;
    }
}
