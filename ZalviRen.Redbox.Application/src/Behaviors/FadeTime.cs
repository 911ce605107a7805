namespace ZalviRen.Redbox.Application.Behaviors
{
    /// <summary>
    /// Options of the fade-off time setting, with the values the device stores: after Default and
    /// Disabled come half-second steps up to 5 seconds, then 30 and 300 seconds.
    /// </summary>
    public enum FadeTime
    {
        Default = 0,
        Disabled = 1,
        HalfSec = 2,
        OneSec = 3,
        OneAndHalfSec = 4,
        TwoSec = 5,
        TwoAndHalfSec = 6,
        ThreeSec = 7,
        ThreeAndHalfSec = 8,
        FourSec = 9,
        FourAndHalfSec = 10,
        FiveSec = 11,
        ThirtySec = 12,
        ThreeHundredSec = 13
    }
}
