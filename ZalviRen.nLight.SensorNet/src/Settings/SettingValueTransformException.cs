using System;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Thrown when a settings transform gets or produces values that do not fit its encodings.
    /// </summary>
    public class SettingValueTransformException : Exception
    {
        public SettingValueTransformException(string message)
            : base(message)
        {
        }
    }
}
