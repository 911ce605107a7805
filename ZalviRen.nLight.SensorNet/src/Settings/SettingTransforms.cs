/*
 * Defines concrete one-to-one setting transforms and a field type for virtual settings. Each
 * transform's Run reads one source value and returns a SimpleSettingValue on the same pole in
 * DstEncodings[0], and RunInverse does the reverse into SrcEncodings[0]; the base class supplies
 * these as single-element arrays. VirtualSettingField always adds the VirtualSetting flag and can
 * append range-derived options to its option list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Settings {
	public class ButtonEnabledSwitchBroadcastingRewriteTransform : OneToOneSettingTransformWithInverse {
		public ButtonEnabledSwitchBroadcastingRewriteTransform()
			: base(SettingEncoding.ButtonEnabled,
					SettingEncoding.SwitchBroadcasting) {
		}

		protected override SettingValue Run(SettingValue val) {
			// Only the exact Enabled value maps to BroadcastingEnabled; any other integer becomes
			// BroadcastingDisabled.
			var sbVal = ((val.GetValueInt32() == (int)ButtonEnabled.Enabled) ? SwitchBroadcasting.BroadcastingEnabled : SwitchBroadcasting.BroadcastingDisabled);
			return new SimpleSettingValue(
				DstEncodings[0],
				val.PoleNumber,
				(int)sbVal);
		}

		protected override SettingValue RunInverse(SettingValue val) {
			// Likewise, any value other than BroadcastingEnabled maps back to Disabled.
			var btnEnabledVal = ((val.GetValueInt32() == (int)SwitchBroadcasting.BroadcastingEnabled) ? ButtonEnabled.Enabled : ButtonEnabled.Disabled);
			return new SimpleSettingValue(
				SrcEncodings[0],
				val.PoleNumber,
				(int)btnEnabledVal);
		}
	}

	public class VirtualSettingField : SettingField {

		/// <summary>
		/// Every option added by SetRange carries this binary value, so those options differ only
		/// in their value and text.
		/// </summary>
		protected const int FauxBinaryValueForRangeOptions = -1;
		public VirtualSettingField(SettingEncoding encoding, SettingType virtualType, SettingDataType dataType, string fieldName, SettingFieldFlags flags) : base(encoding, virtualType, dataType, fieldName, flags | SettingFieldFlags.VirtualSetting) { }

		protected void SetRange(Func<int, string> getText, int[] range) {

			// Create the new set of options that append what we have here
			var options = new List<SettingOption>();
			// Existing options are kept first and the range is appended after them.
			if (Options != null) options.AddRange(Options);

			foreach (var val in range) {
				// Each range entry becomes an option whose value is the entry and whose text comes
				// from getText.
				options.Add(new SettingOption(FauxBinaryValueForRangeOptions, getText(val), val, null));
			}

			Options = new ReadOnlyCollection<SettingOption>(options);
		}
	}

	/// MCS uses low voltage.....but Wall Switches use pcd.  Set of transforms that take Low voltage and trim and
	/// apply it to the PCD encodings.
	public class TrimLowVoltagePcdRewriteTransform : OneToOneSettingTransformWithInverse {

		/// <summary>
		/// One transform for the low-end trim and one for the high-end trim.
		/// </summary>
		public static readonly ReadOnlyCollection<SettingTransformWithInverse> Instances = new ReadOnlyCollection<SettingTransformWithInverse>(new TrimLowVoltagePcdRewriteTransform[] {
			new TrimLowVoltagePcdRewriteTransform(SettingEncoding.LowEndTrim_LowVoltage, SettingEncoding.LowEndTrim_Pcd),
			new TrimLowVoltagePcdRewriteTransform(SettingEncoding.HighEndTrim_LowVoltage, SettingEncoding.HighEndTrim_Pcd)
		});


		public TrimLowVoltagePcdRewriteTransform(SettingEncoding srcEncoding, SettingEncoding dstEncoding)
			: base(srcEncoding, dstEncoding) {
		}

		protected override SettingValue Run(SettingValue val) {
			// Scales up and rounds, e.g. 51 * 1.2 = 61.2 becomes 61.
			var dstValInt = (int)Math.Round(val.GetValueInt32() * 1.2);
			return new SimpleSettingValue(
				DstEncodings[0],
				val.PoleNumber,
				dstValInt);
		}

		protected override SettingValue RunInverse(SettingValue val) {
			// Divides back, e.g. 61 / 1.2 ≈ 50.83 rounds to 51, restoring the forward example.
			var dstValInt = (int)Math.Round(val.GetValueInt32() / 1.2);
			return new SimpleSettingValue(
				SrcEncodings[0],
				val.PoleNumber,
				dstValInt);
		}
	}
}
