/*
 * Numbers the effect configuration fields from 0x00 to 0x0F without gaps and tags each with an
 * EffectConfig attribute. The attribute belongs to the enum field rather than the value, so it has
 * to be read through reflection on the member.
 */
namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
    /// <summary>
    /// Effect configuration
    /// </summary>
    public enum EffectConfiguration
    {
        [EffectConfig(1)]
        ToggleLogic = 0x00,
        [EffectConfig(1)]
        OnOffFadeRate = 0x01,
        [EffectConfig(1)]
        DimRate = 0x02,
        [EffectConfig(1)]
        OnOffDuration = 0x03,
        [EffectConfig(1)]
        DimIncrement = 0x04,
        [EffectConfig(1)]
        SliderFadeTime = 0x05,
        [EffectConfig(1)]
        DimLevel = 0x06,
        [EffectConfig(1)]
        TriggerDetails = 0x07,
        [EffectConfig(1)]
        SettingsStringIndex = 0x08,
        [EffectConfig(1)]
        SettingValue = 0x09,
        [EffectConfig(1)]
        PresetDuration = 0x0A,
        [EffectConfig(1)]
        PresetDimLevel = 0x0B,
        [EffectConfig(1)]
        ProfileId = 0x0C,
        /// <summary>
        /// SettingsString is the only member whose EffectConfig argument is not 1.
        /// </summary>
        [EffectConfig(37)]
        SettingsString = 0x0D,
        [EffectConfig(1)]
        PresetSceneIndex = 0x0E,
        [EffectConfig(1)]
        ParameterMapRecallValue = 0x0F,
    }
}
