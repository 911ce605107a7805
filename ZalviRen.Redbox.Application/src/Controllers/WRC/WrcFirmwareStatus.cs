namespace ZalviRen.Redbox.Application.Controllers.WRC
{
    /// <summary>
    /// Negative values are failures, 0 is success, and positive values are unfinished. OtaPending
    /// is a default marker, yet an unset WrcFirmwareStatus is 0, which is Succeeded, not
    /// OtaPending.
    /// </summary>
    public enum WrcFirmwareStatus
    {
        OtaFinishFailed = -9, // The firmware was sent, but the device did not finish or apply the update.
        OtaStartFailed = -8, // The device could not be put into its firmware update mode.
        CancelledByUser = -7, //An OTA firmware update was cancelled using the stop firmware update button
        NoInternetConnection = -6, //An OTA firmware update could not be checked or staged because the WRC2 lost internet connectivity.
        NoFilesAvailable = -5, // An OTA firmware update could not be staged as there are no published firmware files available for the device.
        DeviceIsUpToDate = -4, // An OTA firmware update could not be staged as the device is already updated to the latest version.
        DeviceError = -3, // An OTA firmware update could not be verified or staged due to an error on the device.
        DeviceNotFound = -2, // An OTA firmware update could not be verified or staged as the device can no longer be found.
        Failed = -1, // A general failure occurred during the firmware update process.
        Succeeded = 0, // All operations related to firmware update successfully completed.
        InProgress = 1, // An OTA firmware update is still pending and more actions must occur before the process is complete.
        OtaInProgress = InProgress,
        TaskCanceled = CancelledByUser,
        OtaPending = 2 // A default value that should not be seen during an OTA firmware update.
    }
}
