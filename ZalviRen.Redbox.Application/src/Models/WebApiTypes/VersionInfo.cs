using ZalviRen.Foundation;
using ZalviRen.nLight;
using Conditions;
using Newtonsoft.Json;

namespace ZalviRen.Redbox.Application.Models.WebApiTypes
{
    /// <summary>
    /// This is the information that is downloaded from
    /// StreetScape to ensure if application software,
    /// device firmware, or the backend database is
    /// out of date. It can also tell a user if the app
    /// software is uptodate.
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// Last version of the IOS software in StreetScape
        /// If our local version is lower, warn user
        /// </summary>
        [JsonProperty("appVersionIos")]
        public string LatestApplicationVersionIos { get; set; }

        /// <summary>
        /// Last version of the Android software in StreetScape
        /// If our local version is lower, warn user
        /// </summary>
        [JsonProperty("appVersionDroid")]
        public string LatestApplicationVersionDroid { get; set; }

        /// <summary>
        /// Last version of the database in StreetScape
        /// If our local version is lower, warn user
        /// </summary>
        [JsonProperty("apiVersion")]
        public int LatestDatabaseVersion { get; set; }

        /// <summary>
        /// Computed from the running platform and excluded from JSON so it is not sent back or
        /// expected from the service.
        /// </summary>
        [JsonIgnore()]
        public string LatestApplicationVersionPlatformDependant
        {
            get
            {
                if(App.GetInstance.ApplicationInfo.OsType == IApplicationInfoEnum.OsType.Ios)
                {
                    return LatestApplicationVersionIos;
                }
                else if (App.GetInstance.ApplicationInfo.OsType == IApplicationInfoEnum.OsType.Android)
                {
                    return LatestApplicationVersionDroid;
                }

                // Platforms other than iOS and Android get an empty string, never null.
                return string.Empty;
            }
        }
    }
}
