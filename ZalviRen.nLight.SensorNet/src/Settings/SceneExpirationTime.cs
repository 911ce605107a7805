/*
 * Scene expiry codes 1 to 15, rising with the named duration. Never, NoExpiration and
 * PermanentScene all equal 15, so printing 15 may give any of the three names. Code 0 has no name.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum SceneExpirationTime
    {
        FiveMin = 1,
        TenMin = 2,
        FifteenMin = 3,
        TwentyMin = 4,
        TwentyFiveMin = 5,
        ThirtyMin = 6,
        FortyFiveMin = 7,
        OneHour = 8,
        OneAndAHalfHours = 9,
        TwoHours = 10,
        ThreeHours = 11,
        SixHours = 12,
        NineHours = 13,
        TwelveHours = 14,
        Never = 15,
        NoExpiration = Never,
        PermanentScene = Never
    }
}
