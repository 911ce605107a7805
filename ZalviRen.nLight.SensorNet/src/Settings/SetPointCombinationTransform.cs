using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Joins the set-point tens and ones digit settings of a pole into one virtual SetPoint value
    /// and splits it again. The virtual value packs both option codes, tens in the high nibble:
    /// <c>(tens &lt;&lt; 4) | ones</c>, so {8, 5} (tens "Disable", ones "5 fc") is 0x85.
    /// </summary>
    public class SetPointCombinationTransform : SettingTransformWithInverse
    {
        /// <summary>
        /// Tens code 8 is "Disable", 10 is "0 fc"; 11 to 15 (extended format only) are 0 to 4 fc
        /// with the ones digit as tenths.
        /// </summary>
        internal const int TensDisable = 8;
        internal const int DigitZero = 10;
        internal const int FirstFractionalTens = 11;

        private readonly bool _extended;

        protected SetPointCombinationTransform(SettingEncoding tensEncoding, SettingEncoding setPointEncoding, bool extended)
            : base(new[] { tensEncoding, SettingEncoding.SetPointOnesDigit }, new[] { setPointEncoding })
        {
            _extended = extended;
        }

        public static readonly ReadOnlyCollection<SettingTransformWithInverse> Instances
            = new ReadOnlyCollection<SettingTransformWithInverse>(
                new SettingTransformWithInverse[]
                {
                    new SetPointCombinationTransform(SettingEncoding.SetPointTensDigit_Original, SettingEncoding.SetPoint_Original, false),
                    new SetPointCombinationTransform(SettingEncoding.SetPointTensDigit_Extended, SettingEncoding.SetPoint_Extended, true)
                });

        /// <summary>
        /// The virtual value of the actual values {tens, ones}.
        /// </summary>
        public static int GetVirtualValue(int[] actualValues)
        {
            return ((actualValues[0] & 0x0F) << 4) | (actualValues[1] & 0x0F);
        }

        /// <summary>
        /// The actual values {tens, ones} of a virtual value. For the original format a
        /// fractional (extended) value falls back to its whole foot-candles.
        /// </summary>
        public static int[] GetActualValues(int virtualValue, bool extended)
        {
            var tens = (virtualValue >> 4) & 0x0F;
            var ones = virtualValue & 0x0F;

            if (!extended && tens >= FirstFractionalTens)
            {
                var whole = tens - FirstFractionalTens;
                tens = DigitZero;
                ones = whole == 0 ? DigitZero : whole;
            }

            return new[] { tens, ones };
        }

        protected override IList<SettingValue> Run(IList<SettingValue> vals)
        {
            var pole = vals[0].PoleNumber;
            var value = GetVirtualValue(new[] { vals[0].GetValueInt32(), vals[1].GetValueInt32() });
            return new SettingValue[] { new SimpleSettingValue(DstEncodings[0], pole, value) };
        }

        protected override IList<SettingValue> RunInverse(IList<SettingValue> vals)
        {
            var pole = vals[0].PoleNumber;
            var actual = GetActualValues(vals[0].GetValueInt32(), _extended);
            return new SettingValue[]
            {
                new SimpleSettingValue(SrcEncodings[0], pole, actual[0]),
                new SimpleSettingValue(SrcEncodings[1], pole, actual[1])
            };
        }
    }
}
