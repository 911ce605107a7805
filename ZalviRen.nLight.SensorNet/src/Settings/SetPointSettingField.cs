using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// The virtual SetPoint field: one option per pair of tens and ones digit codes, valued as
    /// <see cref="SetPointCombinationTransform.GetVirtualValue"/> packs them and named by the
    /// foot-candles they give.
    /// </summary>
    public abstract class SetPointSettingField : VirtualSettingField
    {
        protected SetPointSettingField(SettingEncoding encoding, IEnumerable<int> tensCodes)
            : base(encoding, SettingType.SetPoint, SettingDataType.OptionSet, "Set-Point",
                   SettingFieldFlags.SceneEligible | SettingFieldFlags.PhotocellCategory)
        {
            var options = new List<SettingOption>();
            foreach (var tens in tensCodes)
            {
                for (var ones = 0; ones <= SetPointCombinationTransform.DigitZero; ones++)
                {
                    options.Add(new SettingOption(SetPointCombinationTransform.GetVirtualValue(new[] { tens, ones }), Describe(tens, ones)));
                }
            }
            Options = new ReadOnlyCollection<SettingOption>(options);
        }

        private static string Describe(int tens, int ones)
        {
            if (tens == 0 && ones == 0)
            {
                return "Default";
            }
            if (tens == SetPointCombinationTransform.TensDisable)
            {
                return "Disable";
            }

            var onesValue = ones == SetPointCombinationTransform.DigitZero ? 0 : ones;
            if (tens >= SetPointCombinationTransform.FirstFractionalTens)
            {
                return string.Format("{0}.{1} fc", tens - SetPointCombinationTransform.FirstFractionalTens, onesValue);
            }

            int tensValue;
            switch (tens)
            {
                case 6:
                    tensValue = 100;
                    break;
                case 7:
                    tensValue = 200;
                    break;
                case SetPointCombinationTransform.DigitZero:
                    tensValue = 0;
                    break;
                default:
                    tensValue = tens * 10;
                    break;
            }
            return string.Format("{0} fc", tensValue + onesValue);
        }
    }
}
