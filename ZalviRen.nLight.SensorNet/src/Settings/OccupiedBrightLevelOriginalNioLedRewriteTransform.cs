/*
 * Rewrites the occupied bright level and unoccupied dim level settings between the Original and
 * NioLed encodings, with one transform per pair in Instances. The forward direction copies the
 * integer unchanged. The inverse also copies it, except that two codes are folded to 1. Both
 * directions keep the pole number.
 */
using System.Collections.ObjectModel;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public class OccupiedBrightLevelOriginalNioLedRewriteTransform : OneToOneSettingTransformWithInverse
    {
        protected OccupiedBrightLevelOriginalNioLedRewriteTransform(
            SettingEncoding srcEncoding, SettingEncoding dstEncoding
        ) : base(srcEncoding, dstEncoding)
        {
        }

        public static readonly ReadOnlyCollection<SettingTransformWithInverse> Instances
          = new ReadOnlyCollection<SettingTransformWithInverse>(
            new[]
            {
                new OccupiedBrightLevelOriginalNioLedRewriteTransform(
                  SettingEncoding.OccupiedBrightLevel_Original,
                  SettingEncoding.OccupiedBrightLevel_NioLed),
                new OccupiedBrightLevelOriginalNioLedRewriteTransform(
                  SettingEncoding.UnoccupiedDimLevel_Original,
                  SettingEncoding.UnoccupiedDimLevel_NioLed)
            });

        protected override SettingValue Run(SettingValue val)
        {
            var value = val.GetValueInt32();
            return new SimpleSettingValue(DstEncodings[0], val.PoleNumber, value);
        }

        // Inverse: From 'DST' to 'SRC'
        protected override SettingValue RunInverse(SettingValue val)
        {
            var value = val.GetValueInt32();
            // Codes 11 and 12 both become 1, so 12 gives 1 while 7 stays 7. A value taken from
            // Original to NioLed and back returns unchanged unless it was 11 or 12.
            if (value == 11 || value == 12)
            {
                value = 1;
            }
            return new SimpleSettingValue(SrcEncodings[0], val.PoleNumber, value);
        }
    }
}
