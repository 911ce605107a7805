using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Transform the set of setting values for a particular devices into a new
    /// grouping based on the transform requirements
    /// </summary>
    /// <param name="vals">Current devices setting values</param>
    /// <returns>The new grouping of setting values</returns>
    public delegate IList<SettingValue> SettingTransformDelegate(IList<SettingValue> vals);
}
