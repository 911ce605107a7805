/*
 * Splits a single LampType value into three settings, MLV mode, low-end trim and high-end trim,
 * and rebuilds LampType from them. Run chooses fixed preset numbers for each lamp type. RunInverse
 * recovers the lamp type from only the first two outputs, so the high-end trim has no effect on
 * the result.
 */
using System.Collections.Generic;
using Linq = System.Linq;
using Collections = System.Collections;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public class LampTypeSplitTransform : SettingTransformWithInverse
    {
        public LampTypeSplitTransform()
            : base(new SettingEncoding[]
                    {
                        SettingEncoding.LampType,
                    }, new SettingEncoding[]
                    {
                        SettingEncoding.MlvModeEnabled,
                        SettingEncoding.LowEndTrim_Pcd,
                        SettingEncoding.HighEndTrim_Pcd,
                    })
        {

        }

        protected override Collections.Generic.IList<SettingValue> Run(Collections.Generic.IList<SettingValue> vals)
        {
            var poleNumber = vals[0].PoleNumber;

            var origVal = vals[0].GetValueInt32();

            // Lamp type 3 gives (3, 24, 117), lamp type 2 gives (1, 24, 117), and every other lamp
            // type gives (1, 56, 110).
            var b0 = (origVal == 3) ? 3 : 1;
            var b1 = (origVal == 2 || origVal == 3) ? 24 : 56;
            var b2 = (origVal == 2 || origVal == 3) ? 117 : 110;

            return new SimpleSettingValue[]
            {
                new SimpleSettingValue(DstEncodings[0], poleNumber, b0),
                new SimpleSettingValue(DstEncodings[1], poleNumber, b1),
                new SimpleSettingValue(DstEncodings[2], poleNumber, b2),
            };
        }

        protected override Collections.Generic.IList<SettingValue> RunInverse(Collections.Generic.IList<SettingValue> vals)
        {
            var poleNumber = vals[0].PoleNumber;

            var b0 = vals[0].GetValueInt32() == 3;
            var b1 = vals[1].GetValueInt32();

            // An MLV mode of 3 always means lamp type 3. Otherwise a low-end trim of 24 means type
            // 2, and any other trim means type 1.
            var i0 = b0 ? 3 : b1 == 24 ? 2 : 1;

            return new SimpleSettingValue[]
            {
                new SimpleSettingValue(SrcEncodings[0], poleNumber, i0),
            };
        }
    }
}
