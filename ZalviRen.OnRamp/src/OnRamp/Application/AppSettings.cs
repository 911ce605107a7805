/*
 * Wraps an injected settings provider so preferences are read and written by key, and each
 * property's own name serves as its storage key.
 */
using System.Collections.Generic;

using Refractored.Xam.Settings.Abstractions;

namespace ZalviRen.OnRamp.Application
{
    public class AppSettings
    {
        #region Private Properties

        private ISettings Provider { get; set; }

        #endregion Private Properties

        #region Constructor

        public AppSettings(ISettings settingsProvider)
        {
            Provider = settingsProvider;
        }

        #endregion Constructor

        #region Preferences

        /// <summary>
        /// Reads true when nothing is stored yet; values are saved under the key
        /// "CurtsyDevicesWhenSelected", so renaming the property would stop earlier values from
        /// being found.
        /// </summary>
        public bool CurtsyDevicesWhenSelected
        {
            get {
                return Provider.GetValueOrDefault(nameof(CurtsyDevicesWhenSelected), true);
            }
            set {
                Provider.AddOrUpdateValue(nameof(CurtsyDevicesWhenSelected), value);
            }
        }

        #endregion Preferences

    }
}
