/*
 * Reasons for a relay's state, each with a Display description. NoOutput to EmergencyStateActive
 * take codes 0 to 13 by position.
 */
using ZalviRen.Utils.DataAnnotations;

namespace ZalviRen.nLight.SensorNet.Status
{
    public enum DeviceRelayStateReason
    {
        [Display(Description = "No output")]
        NoOutput,
        [Display(Description = "100 hour burn-in active")]
        HundredHourBurnIn,
        [Display(Description = "Start-to-high active")]
        StartToHigh,
        [Display(Description = "Temporary manual override")]
        ForcedOnSwitch,
        /// <summary>
        /// OverrideOn and OverrideOffSetting share this description, as
        /// OpenManualOverrideOnHasExpired and OpenManualNormaloffHasExpired share theirs, so the
        /// text alone cannot tell those codes apart.
        /// </summary>
        [Display(Description = "Profile or scene override")]
        OverrideOn,
        [Display(Description = "Manual override")]
        OverrideOffManualSwitch,
        [Display(Description = "Profile or scene override")]
        OverrideOffSetting,
        [Display(Description = "Occupied")]
        Occupied,
        [Display(Description = "Photocell inhibiting")]
        OccupiedPhotocellInhibiting,
        [Display(Description = "Unoccupied")]
        Unoccupied,
        [Display(Description = "Not controlled by sensor")]
        ClosedNotTrackingOrNotInhibiting,
        [Display(Description = "Manual override expired")]
        OpenManualOverrideOnHasExpired,
        [Display(Description = "Manual override expired")]
        OpenManualNormaloffHasExpired,
        [Display(Description = "Emergency Active")]
        EmergencyStateActive,
        /// <summary>
        /// Numbering restarts at 1000 here, so NotSet is 1001 and CurrentMonitoring 1002; codes 14
        /// to 999 have no name.
        /// </summary>
        [Display(Description = "Missed poll")]
        MissedPoll = 1000,
        [Display(Description = "Not set")]
        NotSet,
        [Display(Description = "Current Monitoring")]
        CurrentMonitoring
    }
}
