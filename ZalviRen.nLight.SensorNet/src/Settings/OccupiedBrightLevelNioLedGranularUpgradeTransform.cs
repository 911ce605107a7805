/*
 * Converts the occupied bright level and unoccupied dim level settings between the NioLed and
 * Granular encodings, in both directions. Instances holds one transform for each of the two level
 * pairs. Run maps a source value to the first destination encoding and RunInverse maps it back to
 * the first source encoding. Both keep the pole number.
 */
using System.Collections.ObjectModel;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public class OccupiedBrightLevelNioLedGranularUpgradeTransform : OneToOneSettingTransformWithInverse
    {
        protected OccupiedBrightLevelNioLedGranularUpgradeTransform(
            SettingEncoding srcEncoding, SettingEncoding dstEncoding
        ) : base(srcEncoding, dstEncoding)
        {
        }

        public static readonly ReadOnlyCollection<SettingTransformWithInverse> Instances
          = new ReadOnlyCollection<SettingTransformWithInverse>(
            new[]
            {
                new OccupiedBrightLevelNioLedGranularUpgradeTransform(
                  SettingEncoding.OccupiedBrightLevel_NioLed,
                  SettingEncoding.OccupiedBrightLevel_Granular),
                new OccupiedBrightLevelNioLedGranularUpgradeTransform(
                  SettingEncoding.UnoccupiedDimLevel_NioLed,
                  SettingEncoding.UnoccupiedDimLevel_Granular)
            });

        protected override SettingValue Run(SettingValue val)
        {
            var value = val.GetValueInt32();
            // Codes 12 and 11 become 10 and 5, and 0 and 1 pass through unchanged. Every other
            // code is multiplied by ten, so 3 becomes 30.
            value = value == 12 ? 10 :
              value == 11 ? 5 :
              (
                value <= 1 ? value :
                value * 10
              );
            return new SimpleSettingValue(DstEncodings[0], val.PoleNumber, value);
        }

        // Inverse: From 'DST' to 'SRC'
        protected override SettingValue RunInverse(SettingValue val)
        {
            var value = val.GetValueInt32();
            // Values fall into bands. Below 3 gives 1, so 0 also gives 1. Values 3 to 7 give 11, 8
            // to 15 give 12, and larger values round to the nearest ten, so 47 gives (47+5)/10 =
            // 5. Forward results map back to their source code: 5 gives 11, 10 gives 12 and 30
            // gives 3.
            value =
              value < 3 ? 1 :
              value < 8 ? 11 :
              value < 16 ? 12 :
              (value + 5) / 10;
            return new SimpleSettingValue(SrcEncodings[0], val.PoleNumber, value);
        }
    }
}
