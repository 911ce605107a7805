using System;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Composite members combine bits: UniformRange is 0x0C, CCTRange is 0x1C and BitArray is 0x42,
    /// so test them with a full mask compare.
    /// </summary>
    [Flags]
    public enum SettingDataType
    {
        OptionSet = 0x0001,
        BitMask   = 0x0002,
        Range     = 0x0004,
        Uniform   = 0x0008,
        UniformRange = Range | Uniform,
        CCT       = 0x0010,
        CCTRange  = UniformRange | CCT,
        AduraGroup = 0x0020,
        Array = 0x0040,
        BitArray = Array | BitMask,
        Color = 0x0080,
        /// <summary>
        /// The value is signed and ranges over Start..Stop; with MultipleOfStep it must also be
        /// a multiple of Step.
        /// </summary>
        Signed = 0x0100,
        MultipleOfStep = 0x0200
    }
}
