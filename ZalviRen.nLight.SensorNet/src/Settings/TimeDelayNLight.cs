/*
 * Time delay codes, with Default as 0. Time5Minutes is another name for FiveMin, 4, so printing 4
 * may give either name.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public enum TimeDelayNLight
    {
        Default = 0,
        FifteenSec = 1,
        ThirtySec = 2,
        TwoMinThirtySec = 3,
        FiveMin = 4,
        SevenMinThirtySec = 5,
        TenMin = 6,
        TwelveMinThirtySec = 7,
        FifteenMin = 8,
        SeventeenMinThirtySec = 9,
        TwentyMin = 10,
        /// <summary>
        /// The codes jump from 10 to 20 here, and 11 to 19 have no name.
        /// </summary>
        ThirtyMin = 20,
        FortyFiveMin = 21,
        OneHour = 22,
        OneHourFifteenMin = 23,
        OneHourThirtyMin = 24,
        OneHourFortyFiveMin = 25,
        TwoHours = 26,
        Time5Minutes = FiveMin
    }
}
