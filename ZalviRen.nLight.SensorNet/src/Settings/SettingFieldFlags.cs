using System;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Low bits mark behavior and bits from 0x80 mark the editor category, so a single value can
    /// carry both.
    /// </summary>
    [Flags]
    public enum SettingFieldFlags
    {
        /// <summary>
        /// No flags apply to a particular setting, basic in nature
        /// </summary>
        None = 0,

        /// <summary>
        /// Setting is a special value that can be read and write to control other settings
        /// </summary>
        MasterSetting = 0x01,   

        /// <summary>
        /// Setting is a Global similar in nature setting (has the same capabilities as the
        /// local setting - defining presets, profiles and groups)
        /// </summary>
        GlobalSetting = 0x02,

        /// <summary>
        /// Setting is an Aura type virtual setting and will trigger a preset when activated
        /// </summary>
        VirtualSetting = 0x04,

        /// <summary>
        /// Setting is a command, meaning the value is not stored
        /// </summary>
        Command = 0x08,

        /// <summary>
        /// Setting has a default value
        /// </summary>
        HasDefaultOption = 0x10,

        /// <summary>
        /// Setting can be part of a scene
        /// </summary>
        SceneEligible = 0x30,

        /// <summary>
        /// Local setting grouped in the basic category
        /// </summary>
        BasicCategory = 0x80,

        /// <summary>
        /// Local setting grouped in the local broadcasting category
        /// </summary>
        LocalBroadcastingCategory = 0x100,

        /// <summary>
        /// Local setting grouped in the local tracking category
        /// </summary>
        LocalTrackingCategory = 0x200,

        /// <summary>
        /// Local setting grouped in the photocell category
        /// </summary>
        PhotocellCategory = 0x400,

        /// <summary>
        /// Local setting grouped in the dimming category
        /// </summary>
        DimmingCategory = 0x800,

        /// <summary>
        /// Local setting grouped in the special modes category
        /// </summary>
        SpecialModesCategory = 0x1000,

        /// <summary>
        /// Local setting grouped in the sweep category
        /// </summary>
        SweepCategory = 0x2000,

        /// <summary>
        /// Local setting grouped in the louver category
        /// </summary>
        LouverCategory = 0x4000,

        /// <summary>
        /// Local setting grouped in the screen configuration category
        /// </summary>
        ScreenConfigurationCategory = 0x8000,

        /// <summary>
        /// Local setting grouped in the color temp category
        /// </summary>
        ColorTempCategory = 0x10000,

        /// <summary>
        /// Local setting grouped in the rubik category
        /// </summary>
        RubikCategory = 0x20000,

        /// <summary>
        /// Local setting grouped in the hidden category - not shown in basic nor advanced editors
        /// </summary>
        Hidden = 0x40000,

        /// <summary>
        /// Local setting grouped in the ADR category
        /// </summary>
        AdrCategory = 0x80000,

        /// <summary>
        /// Local setting grouped in the Lightflex LED category
        /// </summary>
        LightflexLedCategory = 0x100000,

        /// <summary>
        /// Global setting grouped in the global category
        /// </summary>
        GlobalCategory = 0x0200000,

        /// <summary>
        /// All setting protection related grouped into the protection category
        /// </summary>
        ProtectionCategory = 0x00400000,

        /// <summary>
        /// Names of other versions for the flags above. StandardAndMasterSetting is the
        /// scene-eligible mask: any of its bits makes a field scene-eligible.
        /// </summary>
        Master = MasterSetting,
        Global = GlobalSetting,
        HasDefaultSetting = HasDefaultOption,
        StandardAndMasterSetting = SceneEligible,
    }
}
