namespace ZalviRen.Redbox.Application.Enums
{
    /// <summary>
    /// version      date       Description
    /// 1            20190816   Release 1
    /// 2            20191121   Release 2
    /// 3                       Release 2 Deprecated
    /// 4            20210504   Supports networking using NetworkEnabled
    /// 5            20211130   Supports battery/dataport sensor communication
    /// 6            20220701   Supports control of rModit3
    /// 7            20221024   Supports addressing repeated switch channels
    /// 8            20221129   Supports distributing firmware to downstream external device via encoding
    /// 9            20230130   Supports switch channel mapping
    /// </summary>
    public enum AirApiVersion
    {
        /// <summary>
        /// The values rise with each release in the table above.
        /// </summary>
        Release1 = 1,       //Release 1
        Release2 = 2,       //Release 2
        /// <summary>
        /// Value 3 adds no feature. It only marks Release 2 as deprecated.
        /// </summary>
        Release2_Deprecated = 3,
        /// <summary>
        /// From here on, each member names the feature first supported at that version.
        /// </summary>
        SupportsNetworking = 4,
        SupportsBatterySensors = 5,
        SupportsRModit3 = 6,
        SupportsIntragroupRepeating = 7,
        SupportsExtFileDistribution = 8,
        SupportsSwitchChannelMapping = 9,

        /// <summary>
        /// No API version capability was read; it sorts below every release.
        /// </summary>
        NotSet = 0,

        /// <summary>
        /// Names other versions' callers use for the same values.
        /// </summary>
        V1 = Release1,
        V2 = Release2,
        V4 = SupportsNetworking,
        V7 = SupportsIntragroupRepeating,
        V8 = SupportsExtFileDistribution,
        Version2 = Release2,
        Version4 = SupportsNetworking,
        Firmware_Redbox_LP = SupportsBatterySensors,
        /// <summary>
        /// From Release 2 (MVP) on, the group monitor id is known and firmware takes the 2.x path.
        /// </summary>
        LaApiMvpApiVersion = Release2,
        /// <summary>
        /// From this version on, devices repeat within the group during firmware updates.
        /// </summary>
        LaApiOtaRepeaterApiVersion = SupportsIntragroupRepeating
    }
}
