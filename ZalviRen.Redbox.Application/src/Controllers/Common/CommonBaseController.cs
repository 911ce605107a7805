using System;
using System.Linq;
using System.Threading;
using ZalviRen.Foundation;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Redbox.Application.Models;
using ZalviRen.Utils.Threading;
using ZalviRen.Redbox.Application.Models.ViewModels;
using Newtonsoft.Json;
using ZalviRen.Redbox.Application.Controllers.NCONFIG;

namespace ZalviRen.Redbox.Application.Controllers.Common
{
    public abstract class CommonBaseController : IController
    {
        /// <summary>
        /// Keeps a reference to the <see cref="App" /> that's owning this <see cref="IController" />
        /// </summary>
        protected App App { get; private set; }

        protected string AppVersion => App.Version;
        protected ModelsManager Models => App.Models;
        protected BleRouter Ble => App.Ble;

        public CommonBaseController(App app)
        {
            App = app;
        }

        #region Version Check

        /// <summary>
        /// Checks if the current version requires an update to the given latest version
        /// </summary>
        /// <param name="currentVersion"></param>
        /// <param name="latestVersion"></param>
        /// <returns></returns>
        public static bool RequiresUpdate(string currentVersion, string latestVersion)
        {
            // split currentVersion and latestVersion
            var originalCurrentVersions = string.IsNullOrWhiteSpace(currentVersion) ? new string[] { } : currentVersion.Split('.');
            // A null or blank version becomes no segments. So null against "1.0" is true, and
            // "1.0" against null is false.
            var originalLatestVersions = string.IsNullOrWhiteSpace(latestVersion) ? new string[] { } : latestVersion.Split('.');

            var minLength = Math.Min(originalCurrentVersions.Length, originalLatestVersions.Length);

            for (var index = 0; index < minLength; index++)
            {
                // check two value as int
                var intCurrentVersion = int.TryParse(originalCurrentVersions[index], out var curInt) ? curInt : 0;
                var intLatestVersion = int.TryParse(originalLatestVersions[index], out var latInt) ? latInt : 0;

                // Only the first segment is also compared by its length. "100.0" against "5.0"
                // returns true, and "5.0" against "100.0" returns false, before any numeric check.
                if (index == 0)
                {
                    // so if last one is downgraded, assume that true as well
                    if (originalCurrentVersions[index].Length > 2 && originalLatestVersions[index].Length <= 2)
                        return true;

                    // if last one went 1 -> 2 (meaning 1 -> 2.0), we would stop so always set as not require update
                    if (originalCurrentVersions[index].Length <= 2 && originalLatestVersions[index].Length > 2)
                        return false;
                }

                if (intLatestVersion > intCurrentVersion)
                    return true;

                if (intLatestVersion < intCurrentVersion)
                    return false;
            }


            // one version string is longer than other and all else were equal,
            // then longer has greater version number
            return (originalLatestVersions.Length > originalCurrentVersions.Length) ;
        }
        #endregion

        #region Ble

        protected void TryActivateScans()
        {
            // Scans are started only while no connection is held.
            if (Ble.IsDisconnected)
            {
                //from 5.0 onward, background scanning enables scan duration timer if not replaced by active window.
                //this should help so that background scanning must operate for only 20 seconds.
                //android, 5.0, 6.0, 7.0, and 8.0 may still need workaround, so we pass in a timeout token
                //to Ble.ActivateScans(cancellationToken) to cancel the scan in 20 seconds.
                var scanTimeoutTokenSource = new CancellationTokenSource(20000);

                Ble.ActivateScans(scanTimeoutTokenSource.Token);

                // Declared as null first so the handler can refer to itself and unsubscribe.
                Action ScanStoppedEvent = null;
                // Once scans stop, this activation's token source is disposed and the handler
                // removes itself, so it runs once.
                ScanStoppedEvent = () =>
                {
                    scanTimeoutTokenSource?.Dispose();
                    Ble.ScansStopped -= ScanStoppedEvent;
                };
                Ble.ScansStopped -= ScanStoppedEvent;
                Ble.ScansStopped += ScanStoppedEvent;
            }
        }
        #endregion

        public void GoToAppStore()
        {
            // The store page opens through InvokeHelper. Operating systems other than iOS and
            // Android open nothing.
            if (App.GetInstance.ApplicationInfo.OsType == IApplicationInfoEnum.OsType.IOS)
            {
                InvokeHelper.Invoke(() =>
            {
             App.OpenAppStore("https://itunes.apple.com/us/app/clairity-pro/id1358315075?mt=8");
            });

            }
            else if (App.GetInstance.ApplicationInfo.OsType == IApplicationInfoEnum.OsType.Android)
            {
                InvokeHelper.Invoke(() =>
                {
                   App.OpenAppStore("https://play.google.com/store/apps/details?id=com.zalviren.clairitypro&hl=en");
                });
            }
        }
    }

}
