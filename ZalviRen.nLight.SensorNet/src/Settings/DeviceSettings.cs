/*
 * Defines option-set setting fields for button action and switch contact type, along with
 * transforms between NioInput encodings and those fields. NioInputSplitTransform turns one
 * original NioInput value into a button action and a contact type, and it can rebuild the original
 * from the pair. The broadcasting combination transform reuses the split transform through its
 * Transform and TransformInverse members, and it additionally carries a SwitchBroadcasting value
 * that it folds into or out of the button action. The keyswitch transform maps the keyswitch
 * encoding onto the button-action-with-disable field by shifting the value.
 */
using System.Collections.ObjectModel;

using Collections = System.Collections;
using Linq = System.Linq;

using ZalviRen.nLight.SensorNet.Channels;

namespace ZalviRen.nLight.SensorNet.Settings
{
    /// <summary>
    /// Shared base for the button action variants: it fixes the setting type to ButtonAction, the
    /// data type to OptionSet, the label to "Button Action" and the SceneEligible flag. Subclasses
    /// only choose the encoding and the option list.
    /// </summary>
    public abstract class VirtualButtonActionSettingField : VirtualSettingField
    {
        protected VirtualButtonActionSettingField(SettingEncoding encoding)
            : base(encoding, SettingType.ButtonAction, SettingDataType.OptionSet, "Button Action", SettingFieldFlags.SceneEligible)
        {

        }
    }

    /// <summary>
    /// This variant offers the same choices as the broadcast variant except option value 4, so
    /// values 0–3 and 5 are valid and there is no 4.
    /// </summary>
    public class ButtonActionWithDisableSettingField : VirtualButtonActionSettingField
    {
        public ButtonActionWithDisableSettingField()
            : base(SettingEncoding.ButtonAction_WithDisable)
        {
            Options = new ReadOnlyCollection<SettingOption>(new[]
            {
                new SettingOption(0, "Default"),
                new SettingOption(1, "Scene Control"),
                new SettingOption(2, "WallPod"),
                new SettingOption(3, "Sweep"),
                new SettingOption(5, "Disabled"),
            });
        }
    }

    public class ButtonActionWithBroadcastAnalogInputSettingField : VirtualButtonActionSettingField
    {
        public ButtonActionWithBroadcastAnalogInputSettingField()
            : base(SettingEncoding.ButtonAction_WithBroadcastAnalogInput)
        {
            Options = new ReadOnlyCollection<SettingOption>(new[]
            {
                new SettingOption(0, "Default"),
                new SettingOption(1, "Scene Control"),
                new SettingOption(2, "WallPod"),
                new SettingOption(3, "Sweep"),
                new SettingOption(4, "Broadcast Analog Input"),
                new SettingOption(5, "Disabled"),
            });
        }
    }

    /// <summary>
    /// The contact type value 1 or 2 is the b1 that NioInputSplitTransform produces and reads.
    /// </summary>
    public class SwitchContactTypeSettingField : VirtualSettingField
    {
        public SwitchContactTypeSettingField()
            : base(SettingEncoding.SwitchContactType, SettingType.SwitchContactType, SettingDataType.OptionSet, "Switch Contact Type", SettingFieldFlags.SceneEligible)
        {
            Options = new ReadOnlyCollection<SettingOption>(new[]
            {
                new SettingOption(0, "Default"),
                new SettingOption(1, "Maintained"),
                new SettingOption(2, "Momentary"),
            });
        }
    }

    public class NioInputSplitTransform : SettingTransformWithInverse
    {
        public NioInputSplitTransform()
            : base(new SettingEncoding[]
                    {
                        SettingEncoding.NioInput_Original,
                    }, new SettingEncoding[]
                    {
                        SettingEncoding.ButtonAction_WithBroadcastAnalogInput,
                        SettingEncoding.SwitchContactType,
                    })
        {

        }

        /// <summary>
        /// Only the first input is read, and its pole number is copied to both outputs.
        /// </summary>
        protected override Collections.Generic.IList<SettingValue> Run(Collections.Generic.IList<SettingValue> vals)
        {
            var poleNumber = vals[0].PoleNumber;

            var origVal = vals[0].GetValueInt32();

            // Integer division pairs the original values, so 4 and 5 both give button action 2.
            // The value 1 is the only one mapped to 5.
            var b0 = origVal == 1 ? 5 : origVal / 2;
            // For example, an original value of 5 gives button action 2 with contact type 2, and 4
            // gives button action 2 with contact type 1.
            var b1 = (origVal == 3 || origVal == 5 || origVal == 7) ? 2 : 1;

            return new SimpleSettingValue[]
            {
                new SimpleSettingValue(DstEncodings[0], poleNumber, b0),
                new SimpleSettingValue(DstEncodings[1], poleNumber, b1),
            };
        }

        protected override Collections.Generic.IList<SettingValue> RunInverse(Collections.Generic.IList<SettingValue> vals)
        {
            var poleNumber = vals[0].PoleNumber;

            var i0 = vals[0].GetValueInt32();
            var i1 = vals[1].GetValueInt32();

            // This undoes the halving in Run. Button action 5 always goes back to 1, whatever the
            // contact type is.
            var b0 = i0 == 5 ? 1 : i0 * 2;

            // Contact type 2 adds one only when the button action is below 4. So (2,2) becomes 5
            // and (4,2) becomes 8, while (4,1) also becomes 8.
            if (i0 < 4 && i1 == 2)
            {
                b0++;
            }

            return new SimpleSettingValue[]
            {
                new SimpleSettingValue(SrcEncodings[0], poleNumber, b0),
            };
        }
    }

    /// <summary>
    /// Takes the original NioInput and SwitchBroadcasting together and produces the same two
    /// outputs as NioInputSplitTransform.
    /// </summary>
    public class NioInputSwitchBroadcastingCombinationTransform : SettingTransformWithInverse
    {
        public NioInputSwitchBroadcastingCombinationTransform()
            : base(new[]
                    {
                        SettingEncoding.NioInput_Original,
                        SettingEncoding.SwitchBroadcasting,
                    }, new[]
                    {
                        SettingEncoding.ButtonAction_WithBroadcastAnalogInput,
                        SettingEncoding.SwitchContactType,
                    })
        {

        }

        protected override Collections.Generic.IList<SettingValue> Run(Collections.Generic.IList<SettingValue> vals)
        {
            var splitXform = new NioInputSplitTransform();

            // Only the NioInput value goes to the split transform, and the SwitchBroadcasting
            // value is handled below.
            var newVals = splitXform.Transform.Run(new[] { vals[0], }, null);

            // A broadcasting value of exactly 1 replaces the split's button action with 5 and
            // keeps its encoding and pole. Any other value leaves the split result unchanged.
            var broadcasting = vals[1].GetValueInt32() == 1;

            if (broadcasting)
            {
                newVals[0] = new SimpleSettingValue(newVals[0].Encoding, newVals[0].PoleNumber, 5);
            }

            return newVals;
        }

        protected override Collections.Generic.IList<SettingValue> RunInverse(Collections.Generic.IList<SettingValue> vals)
        {
            var splitXform = new NioInputSplitTransform();

            var newVals = splitXform.TransformInverse.Run(vals, null);

            // The broadcasting value is rebuilt from the button action alone: 5 gives 1, and
            // anything else gives 2.
            var i = vals[0].GetValueInt32() == 5 ? 1 : 2;

            return new[]
            {
                newVals[0],
                new SimpleSettingValue(SrcEncodings[1], newVals[0].PoleNumber, i),
            };
        }
    }

    /// <summary>
    /// Maps the keyswitch NioInput encoding one-to-one onto ButtonAction_WithDisable, which uses a
    /// single value.
    /// </summary>
    public class NioInputKeyswitchTransform : SettingTransformWithInverse
    {
        public NioInputKeyswitchTransform()
            : base(new[]
                    {
                        SettingEncoding.NioInput_Keyswitch,
                    }, new[]
                    {
                        SettingEncoding.ButtonAction_WithDisable,
                    })
        {

        }

        protected override Collections.Generic.IList<SettingValue> Run(Collections.Generic.IList<SettingValue> vals)
        {
            var poleNumber = vals[0].PoleNumber;
            var origVal = vals[0].GetValueInt32();

            // Keyswitch 1 becomes button action 5, and every other value is shifted down by one.
            // For example, 3 becomes 2.
            var b0 = origVal == 1 ? 5 : origVal - 1;

            return new SimpleSettingValue[]
            {
                new SimpleSettingValue(DstEncodings[0], poleNumber, b0),
            };
        }

        protected override Collections.Generic.IList<SettingValue> RunInverse(Collections.Generic.IList<SettingValue> vals)
        {
            var poleNumber = vals[0].PoleNumber;
            var origVal = vals[0].GetValueInt32();

            // This is the exact reverse of Run: 5 becomes 1, and anything else is shifted up by
            // one, so 2 becomes 3.
            var b0 = origVal == 5 ? 1 : origVal + 1;

            return new SimpleSettingValue[]
            {
                new SimpleSettingValue(SrcEncodings[0], poleNumber, b0),
            };
        }
    }
}
