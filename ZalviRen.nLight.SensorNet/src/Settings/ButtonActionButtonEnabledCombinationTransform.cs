/*
 * Converts between a separate button action and button enabled pair and the single
 * ButtonAction_WithDisable encoding, in both directions.
 */
using System.Collections.Generic;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public class ButtonActionButtonEnabledCombinationTransform : SettingTransformWithInverse
    {
        public ButtonActionButtonEnabledCombinationTransform()
            : base(new[] {SettingEncoding.ButtonAction, SettingEncoding.ButtonEnabled}, new[] {SettingEncoding.ButtonAction_WithDisable})
        {
        }

        protected override IList<SettingValue> Run(IList<SettingValue> vals)
        {
            var val = vals[0];
            var enabled = vals[1].GetValueInt32();
            // When the second input equals BoolEnum.True, the combined action is Disable;
            // otherwise the first input's action passes through unchanged.
            var action = (enabled == (int) BoolEnum.True) ? (int) ButtonActionEnum.Disable : val.GetValueInt32();

            return new SimpleSettingValue[] {new SimpleSettingValue(DstEncodings[0], val.PoleNumber, action)};
        }

        protected override IList<SettingValue> RunInverse(IList<SettingValue> vals)
        {
            var pole = vals[0].PoleNumber;

            var action = vals[0].GetValueInt32();
            // Disable splits back into True for both source encodings, while any other action
            // keeps its value and gets an enabled setting of False. The pole comes from the input
            // value.
            var tuple = (action == (int)ButtonActionEnum.Disable) ? new[]{(int)BoolEnum.True, (int)BoolEnum.True} : new[]{(int)BoolEnum.False, action};

            return new SimpleSettingValue[]
            {
                new SimpleSettingValue(SrcEncodings[0], pole, tuple[1]),
                new SimpleSettingValue(SrcEncodings[1], pole, tuple[0]) 
            };
        }
    }
}
