/*
 * Builds the info object attached to a failed progress report and maps each error key to the
 * string id sent with it.
 */
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.Ids;

namespace ZalviRen.Redbox.Application.Models.ViewModels.nConfig
{
    public static class NConfigProgressErrors
    {
        /// <summary>
        /// A null device list becomes an empty one, so the payload always carries a list; a key
        /// absent from ErrorIds makes the lookup throw KeyNotFoundException.
        /// </summary>
        public static object CreateInfoObject(NConfigErrorKeys errorKey, List<DeviceId> failedDeviceIds, int countOfAllDevices)
        {
            failedDeviceIds = failedDeviceIds ?? new List<DeviceId>();

            return (new { errorId = ErrorIds[errorKey], idsOfDevicesThatFailed = failedDeviceIds, countOfAllDevices });
        }


        /// <summary>
        /// Index initializers assign through the indexer, so the repeated FailedToResetDevice entry
        /// overwrites the same key with the same value instead of throwing.
        /// </summary>
        public static readonly Dictionary<NConfigErrorKeys, string> ErrorIds =
            new Dictionary<NConfigErrorKeys, string>()
            {
                [NConfigErrorKeys.ReadDeviceSettingsFailed] = "readDeviceSettingsFailed",
                [NConfigErrorKeys.WriteWallPodSettingsFailed] = "writeWallPodSettingsFailed",
                [NConfigErrorKeys.WriteDeviceSettingsFailed] = "writeDeviceSettingsFailed",
                [NConfigErrorKeys.ConfirmDeviceSettingsFailed] = "confirmDeviceSettingsFailed",
                [NConfigErrorKeys.FailedToConnect] = "failedToConnect",
                [NConfigErrorKeys.FailedToDiscoverDevices] = "failedToDiscoverDevices",
                [NConfigErrorKeys.FailedToResetDevice] = "failedToResetDevice",
                [NConfigErrorKeys.FailedToRetrieveDeviceInfo] = "failedToRetrieveDeviceInfo",
                [NConfigErrorKeys.FailedToResetDevice] = "failedToResetDevice"
            };

        /// <summary>
        /// Rebuilt on every access from the error id strings.
        /// </summary>
        public static Dictionary<string, string> NConfigProgressErrorsDictionary => ProgressName.BuildDictionaryForKeys(ErrorIds.Values.ToList());
    }
}
