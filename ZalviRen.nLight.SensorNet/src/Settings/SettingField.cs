/*
 * Holds the fixed description of one sensor setting, built from its encoding, type, data type,
 * database field name and flags, and derives the rest from those values through switch tables
 * unless a subclass assigns Options or RangeFormatString. Options comes from the GetOptions table,
 * keyed on Encoding, and is cached on first read. RangeValues filters that cached list, and Start,
 * Stop and Step read fixed positions of RangeValues, so all four depend on the one list.
 * RangeFormatString and Description are also computed on first read and kept in private fields,
 * with no locking. GetApplicabilityConditions lists, per Type, the parent setting values a field
 * depends on, and GetDependents turns that around by scanning every field returned by
 * SettingHelper.GetAllFields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZalviRen.Utils.Collections;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Settings
{
	/// <summary>
	/// Describes hardcoded data about a setting field type
	/// </summary>
	public class SettingField
	{
		#region Attributes

		/// <summary>
		/// Gets the encoding of this setting field.  Optionally, some encodings can include associated values to differentiate them.
		/// </summary>
		/// <seealso cref="SettingEncoding"/>
		public SettingEncoding Encoding { get; private set; }

		/// <summary>
		/// Gets the data type of this setting field.
		/// </summary>
		/// <seealso cref="SettingDataType"/>
		public SettingDataType DataType { get; private set; }

		/// <summary>
		/// Gets the type of this setting field.  This exists to differentiate setting fields of the same encoding used by unrelated features.
		/// </summary>
		/// <seealso cref="SettingType"/>
		public SettingType Type { get; private set; }

		/// <summary>
		/// Holds the option list once the Options getter has built it, or whatever a subclass
		/// assigned through the protected setter; null means not built yet. The getter never
		/// replaces a non-null value, so a subclass that assigns it overrides the GetOptions table
		/// completely.
		/// </summary>
		private ReadOnlyCollection<SettingOption> _options;	/// <summary>
		/// Gets all the options supported by this setting field.
		/// </summary>

		public ReadOnlyCollection<SettingOption> Options
		{
			// Builds the option list on first read and caches it, so every later read returns the
			// same ReadOnlyCollection instance. There is no locking: two threads reading for the
			// first time may each build a list, and the last assignment is the one kept.
			get
			{
				// Any non-null cache short-circuits, an empty collection included, so the Color
				// fallback below runs at most once per instance.
				if (_options != null)
					return _options;

				// GetOptions creates a fresh array on each call, so the wrapper built below owns
				// an array that no other SettingField shares.
				IList<SettingOption> options = GetOptions();

				//For setting fields with no options that support a default option and that store color,
				//the 'Default' value is the only supported value
				if (options.Count == 0 && HasDefaultOption && DataType == SettingDataType.Color)
					options = new[] { new SettingOption(0, "Default") };

				// The fallback above compares DataType with == rather than a bit test, so it fires
				// only when DataType is exactly Color. For example, a field with encoding
				// CustomColor1, DataType Color and the HasDefaultSetting flag gets an empty table
				// from GetOptions and ends up with one option, value 0 labelled Default. The
				// assignment inside the return both caches the wrapper and hands it back.
				return _options = new ReadOnlyCollection<SettingOption>(options);
			}
			// A subclass can install its own options here. Assigning null makes the next read
			// rebuild the list from GetOptions.
			protected set { _options = value; }
		}

		/// <summary>
		/// Gets the field name as it appears in the sensor database for the given <see cref="Type"/>.
		/// </summary>
		public string FieldName { get; private set; }

		/// <summary>
		/// Gets the <see cref="SettingFieldFlags"/> assigned to this <see cref="SettingField"/>.
		/// </summary>
		public SettingFieldFlags Flags { get; private set; }

		/// <summary>
		/// Indicates whether this is a standard, or per profile, a setting for this <see cref="SettingType"/> and all <see cref="SettingEncoding"/> values.
		/// </summary>
		public bool IsStandardSetting
		{
			// Standard is defined only by the absence of the Master and Global flags. A field
			// constructed with no flags, or with only Command or HasDefaultSetting, therefore
			// counts as standard. Namespace depends on this property being tested first.
			get { return !IsMasterSetting && !IsGlobalSetting; }
		}

		/// <summary>
		/// Indicates whether this is a master, or one per sensor, a setting for this <see cref="SettingType"/> and all <see cref="SettingEncoding"/> values.
		/// </summary>
		public bool IsMasterSetting
		{
			// Each flag property masks Flags with one SettingFieldFlags value and compares the
			// result with zero, so other bits set alongside do not change the answer. The same
			// pattern repeats in the properties below.
			get { return (Flags & SettingFieldFlags.Master) > 0; }
		}

		/// <summary>
		/// Indicates whether this is a global setting for this <see cref="SettingType"/> and all <see cref="SettingEncoding"/> values.
		/// </summary>
		public bool IsGlobalSetting
		{
			// Global and Master are tested independently. A field carrying both reports true for
			// both, IsStandardSetting is then false, and Namespace reports MasterSettings because
			// it tests Master before Global.
			get { return (Flags & SettingFieldFlags.Global) > 0; }
		}

		/// <summary>
		/// Indicates whether this setting is a command action rather than an actual setting field.
		/// </summary>
		public bool IsCommand
		{
			// Command depends only on its own bit. It does not stop a field from being standard,
			// master or global, so code that treats commands differently must check this property
			// itself.
			get { return (Flags & SettingFieldFlags.Command) > 0; }
		}

		/// <summary>
		/// Indicates whether this setting supports a "Default" option among its selection options.
		/// </summary>
		public bool HasDefaultOption
		{
			// This flag also feeds the Options getter: when the encoding's table is empty and
			// DataType is exactly Color, it makes a single Default option appear.
			get { return (Flags & SettingFieldFlags.HasDefaultSetting) > 0; }
		}

		/// <summary>
		/// Indicates whether this setting can be included in a scene.
		/// </summary>
		public bool IsSceneEligible
		{
			// StandardAndMasterSetting goes through the same any-bit test, so the result is true
			// when Flags shares any bit with that value, not only when Flags contains all of its
			// bits.
			get { return (Flags & SettingFieldFlags.StandardAndMasterSetting) > 0; }
		}

		/// <summary>
		/// Indicates whether this <see cref="SettingField"/> is one of the Tracking/Broadcast channel settings
		/// </summary>
		public bool IsChannelNumberSetting
		{
			// Compares Type against six fixed SettingType values, three tracking and three
			// broadcast. Encoding is not consulted, so every encoding that shares one of these
			// Types answers true. The GetOptions tables hold two different value schemes for
			// tracking and broadcast channel encodings.
			get
			{
				return Type == SettingType.SwitchTrackingChannels
					|| Type == SettingType.OccupancyTrackingChannels
					|| Type == SettingType.PhotocellTrackingChannels
					|| Type == SettingType.SwitchBroadcastChannel
					|| Type == SettingType.OccupancyBroadcastChannel
					|| Type == SettingType.PhotocellBroadcastChannel;
			}
		}

		/// <summary>
		/// Gets all the values which are valid for the <see cref="DataType"/> field
		/// </summary>
		/// <exception cref="NotSupportedException">The <see cref="DataType"/> is not
		/// <see cref="SettingDataType.Range"/></exception>
		public List<int> RangeValues
		{
			// Builds a new list on every read by filtering the cached Options. Callers that read
			// it several times, such as Stop, pay for the filtering each time. Each read returns a
			// separate list, so changing a returned list has no effect on the field.
			get
			{
				// Range is tested as one bit of DataType, so DataType may combine Range with other
				// bits. Without that bit the property throws rather than returning an empty list.
				if ((DataType & SettingDataType.Range) == 0)
					throw new NotSupportedException();

				// Only options whose IsRangeValue is true are kept, and they stay in table order,
				// not numeric order. For a table written in ascending order, such as
				// FastRampRate's 1 through 300, the first kept value is the lowest and the last is
				// the highest.
				return Options.FindAll(opt => opt.IsRangeValue)
					.Select(opt => opt.RangeValue).ToList();
			}
		}

		/// <summary>
		/// Gets the starting value of all possible values for the <see cref="DataType"/> field.
		/// </summary>
		/// <exception cref="NotSupportedException">The <see cref="DataType"/> is not
		/// <see cref="SettingDataType.Uniform"/></exception>
		public int Start
		{
			// Start, Stop and Step each require the Uniform bit and then read RangeValues, which
			// separately requires the Range bit. A DataType with Uniform but without Range
			// therefore still throws NotSupportedException, raised from RangeValues.
			get
			{
				if ((DataType & SettingDataType.Uniform) == 0)
					throw new NotSupportedException();

				// Reading index 0 of an empty list throws ArgumentOutOfRangeException, so a
				// uniform field whose options contain no range values fails here instead of
				// returning a default.
				return RangeValues[0];
			}
		}

		/// <summary>
		/// Gets the ending value of all possible values for the <see cref="DataType"/> field.
		/// </summary>
		/// <exception cref="NotSupportedException">The <see cref="DataType"/> is not
		/// <see cref="SettingDataType.Uniform"/></exception>
		public int Stop
		{
			get
			{
				if ((DataType & SettingDataType.Uniform) == 0)
					throw new NotSupportedException();

				// RangeValues is evaluated twice here, once for Count and once for the indexer,
				// and each evaluation builds its own list. For values [1, 2, 100], Count is 3 and
				// the result is the element at index 2, which is 100.
				return RangeValues[RangeValues.Count - 1];
			}
		}

		/// <summary>
		/// Gets the difference between successive values for <see cref="DataType"/> field.
		/// </summary>
		/// <exception cref="NotSupportedException">The <see cref="DataType"/> is not
		/// <see cref="SettingDataType.Uniform"/></exception>
		public int Step
		{
			get
			{
				if ((DataType & SettingDataType.Uniform) == 0)
					throw new NotSupportedException();

				// Uses only the first two values, so the result assumes even spacing: for [7, 8,
				// 100] it returns 8 - 7 = 1. A list with fewer than two values throws
				// ArgumentOutOfRangeException. Start, Step and Stop together read only positions
				// 0, 1 and Count - 1, which matches the tables below that write out just the first
				// two numeric entries and the last one.
				return RangeValues[1] - RangeValues[0];
			}
		}

		/// <summary>
		/// Gets the format string for the range of values for <see cref="DataType"/> field.
		/// </summary>
		/// <exception cref="NotSupportedException">The <see cref="DataType"/> is not
		/// <see cref="SettingDataType.Uniform"/></exception>
		public string RangeFormatString
		{
			// The override is consulted before the regular table, and the first non-null string is
			// cached in _rangeFormatString. If both return null the cache stays null, and both
			// switches run again on the next read. Neither this getter nor its two helpers look at
			// DataType; the result depends on Encoding alone unless a subclass has assigned a
			// value.
			get { return _rangeFormatString ?? (_rangeFormatString
				= GetRangeFormatStringOverride() ?? GetRangeFormatString()); }
			// A subclass can assign a string here to bypass both switches. Assigning null restores
			// the lazy lookup on the next read.
			protected set { _rangeFormatString = value; }
		}

		/// <summary>
		/// Gets any extra override to the format string used for the range of values
		/// of the <see cref="DataType"/> of this setting field.
		/// <para>This is a stop-gap measure to prevent breaking the SDK; this will be
		/// replaced by a better solution in the near-future.</para>
		/// </summary>
		/// <exception cref="NotSupportedException">The <see cref="DataType"/> is not
		/// <see cref="SettingDataType.Uniform"/></exception>
		private string GetRangeFormatStringOverride()
		{
			// Only the two 120 V PCD trim encodings get an override. Every other encoding returns
			// null and falls through to GetRangeFormatString.
			switch (Encoding)
			{
				//Override for new HI/LO trim for PCD setting for voltage setting
				case SettingEncoding.HighEndTrim_Pcd:
				case SettingEncoding.LowEndTrim_Pcd:
					// Pairs the stored value, shown against 120 V, with a second figure scaled by
					// 2.3083 and marked round=0, shown against 277 V. At the top of the 10 to 120
					// range, 120 × 2.3083 = 276.996, which sits next to 277. At the bottom, 10 ×
					// 2.3083 = 23.083.
					return "{{value}}/120 V, {{value*2.3083,round=0}}/277 V (RMS)";

				// Null is the signal for the caller to fall back to the regular table. An empty
				// string would pass the ?? test, be cached, and hide the regular format.
				default: return null;
			}
		}

		/// <summary>
		/// Gets the format string for the range of values for <see cref="DataType"/> field.
		/// </summary>
		/// <exception cref="NotSupportedException">The <see cref="DataType"/> is not
		/// <see cref="SettingDataType.Uniform"/></exception>
		private string GetRangeFormatString()
		{
			// Maps encodings to a display template whose placeholders are filled wherever the
			// string is consumed. The division by 10 in some templates matches how the option
			// tables label stored numbers in tenths. Encodings not listed return null, so
			// RangeFormatString stays null for them.
			switch (Encoding)
			{
				case SettingEncoding.SetPointBright_Original:
				case SettingEncoding.SetPointDim_Original:
					// Setpoints are stored as whole foot-candles and shown unchanged; the option
					// table for these encodings labels stored 25 as "25 fc".
					return "{{value}} fc";
				case SettingEncoding.MaxLightOutput:
				case SettingEncoding.PIRSensitivity:
				case SettingEncoding.SunlightDiscountFactor_nLight:
				case SettingEncoding.PatternNumber3Cell:
				case SettingEncoding.PatternNumber5Cell:
				case SettingEncoding.PatternNumber9Cell:
					// Plain numbers with no unit. MaxLightOutput and PIRSensitivity label stored 1
					// as "1", and the 9-cell pattern table labels stored 92 as "92".
					return "{{value}}";
				case SettingEncoding.OccupiedBrightLevel_Granular:
				case SettingEncoding.UnoccupiedDimLevel_Granular:
				case SettingEncoding.TimeClockFadeLevel:
				case SettingEncoding.ColorTemperaturePercent:
				case SettingEncoding.DaylightLevelBright:
				case SettingEncoding.DaylightLevelDim:
				case SettingEncoding.ColorNumber:
				case SettingEncoding.SpeedPercent:
				case SettingEncoding.HighEndTrim_Digital:
				case SettingEncoding.LowEndTrim_Digital:
				case SettingEncoding.HighEndAduraTrim:
				case SettingEncoding.LowEndAduraTrim:
				case SettingEncoding.AdrLevelHigh:
				case SettingEncoding.AdrLevelLow:
				case SettingEncoding.AdrLevelMedium:
				case SettingEncoding.AdrSheddingMax_Granular:
				case SettingEncoding.AdrSheddingMedium_Granular:
				case SettingEncoding.AdrSheddingLow_Granular:
					// These encodings store the percentage directly, so stored 100 is labelled
					// "100%" in the matching tables and no scaling is applied.
					return "{{value}}%";
				case SettingEncoding.HighEndTrim_Pcd:
				case SettingEncoding.LowEndTrim_Pcd:
				case SettingEncoding.HighEndTrim_Pcd_277:
				case SettingEncoding.LowEndTrim_Pcd_277:
					// HighEndTrim_Pcd and LowEndTrim_Pcd never reach this return, because the
					// override above answers for them first. Only the two _277 encodings use this
					// template, and their table labels stored 277 as "277 V".
					return "{{value}} V";
				case SettingEncoding.HighEndTrim_LowVoltage:
				case SettingEncoding.LowEndTrim_LowVoltage:
				case SettingEncoding.HighEndInputTrim:
				case SettingEncoding.LowEndInputTrim:
				case SettingEncoding.MiddleInputTrim:
					// Low-voltage trims store tenths of a volt. Dividing by 10 turns stored 7 into
					// 0.7 and stored 100 into 10, matching the "0.7 V" and "10 V" labels in their
					// table.
					return "{{value/10}} V";
				case SettingEncoding.FastRampRate:
					// FastRampRate also stores tenths, here of a second: stored 300 divided by 10
					// gives 30, the "30.0 s" label at the end of its table.
					return "{{value/10}} s";
				case SettingEncoding.InputDeadbandTrim:
				case SettingEncoding.InputHighTrim:
				case SettingEncoding.InputLowTrim:
				case SettingEncoding.InputMiddleTrim:
				case SettingEncoding.MorningSunInhibit:
					// Foot-candle inputs store tenths as well, so the table's top value, 60000,
					// divided by 10 shows as 6000.0 FC. The unit is upper-case here, unlike the
					// lower-case fc used for setpoints.
					return "{{value/10}} FC";
				case SettingEncoding.LouverPhotocellDelay:
				case SettingEncoding.LouverSwitchDelay:
					// Louver delays store whole seconds, so stored 10 appears as the "10 Sec."
					// label.
					return "{{value}} Sec.";
				default: return null;
			}
		}

		/// <summary>
		/// Gets the display value for the <see cref="SettingType"/> value of this <see cref="SettingField"/> based on the <see cref="Type"/> value.
		/// </summary>
		/// <seealso cref="SettingHelper.GetDescription"/>
		public string Description
		{
			// Looks the text up once from SettingHelper.GetDescription using Type, not Encoding,
			// so fields sharing a Type share the same wording. A null result is not cached, and
			// the lookup repeats on the next read.
			get { return  _description ?? (_description = SettingHelper.GetDescription(Type)); }
		}
		/// <summary>
		/// Backing caches for RangeFormatString and Description. Null means not computed yet, or
		/// computed as null, which triggers another computation on the next read.
		/// </summary>
		private string _rangeFormatString;
		private string _description;

		/// <summary>
		/// Groups a few SettingType values under fixed labels and returns "Pole" for every Type not
		/// listed. The choice rests only on Type, so a new Type that belongs to one of the named
		/// groups needs a case here or it lands in Pole.
		/// </summary>
		public string Split
		{
			get
			{
				switch (Type)
				{
					// SwitchBroadcastChannel is grouped with the button types. The occupancy and
					// photocell broadcast channel types have no case and fall to the default.
					case SettingType.SwitchBroadcastChannel:
					case SettingType.ButtonAction:
					case SettingType.ButtonEnabled:
						return "Button";
					case SettingType.DimmingLevel:
					case SettingType.PresetVisible:
						return "Preset";
					case SettingType.SceneExpirationTime:
					case SettingType.SceneVisible:
						return "Scene";
					case SettingType.WallPodVisible:
						return "WallPod";
					case SettingType.RevolutionBinding:
						return "Driver";
					default:
						return "Pole";
				}
			}
		}
		#endregion Attributes

		#region Constructors

		/// <summary>
		/// Defines a <see cref="SettingField"/> with all assigned values.
		/// </summary>
		/// <param name="encoding">Encoding of the setting field.</param>
		/// <param name="type">Type of the setting field.</param>
		/// <param name="dataType">Data type of the setting field.</param>
		/// <param name="fieldName">Display value for the setting field value in the sensor database.</param>
		/// <param name="flags">Flags that describe the setting field.</param>
		public SettingField(SettingEncoding encoding, SettingType type, SettingDataType dataType, string fieldName, SettingFieldFlags flags)
		{
			// Stores the five values without any checks; nothing is derived here, so options,
			// format strings and descriptions stay unbuilt until first read. All five properties
			// have private setters, so a constructed field never changes them, which keeps the
			// lazily cached values consistent with them.
			Encoding = encoding;
			Type = type;
			DataType = dataType;
			FieldName = fieldName;
			Flags = flags;
		}

		#endregion Constructors

		#region Type Info

		/// <summary>
		/// Gets the <see cref="DataFieldNamespace"/> for this setting.
		/// </summary>
		public DataFieldNamespace Namespace
		{
			// Picks the data namespace from the flags, in a fixed order of tests.
			get
			{
				// Tested first. Because IsStandardSetting is the negation of the other two,
				// reaching the next test means Master or Global is set.
				if (IsStandardSetting)
					return DataFieldNamespace.StandardSettings;
				// When both Master and Global are set, Master wins here.
				if (IsMasterSetting)
					return DataFieldNamespace.MasterSettings;
				if (IsGlobalSetting)
					return DataFieldNamespace.GlobalSettings;
				return DataFieldNamespace.None;
			}
		}

		/// <summary>
		/// Gets the string representation of the <see cref="Encoding"/> value.
		/// </summary>
		/// <returns>Returns the display value for the encoded value.</returns>
		public override string ToString()
		{
			// Returns the enum name of Encoding, so two fields with equal Encoding but different
			// Type print the same text.
			return Encoding.ToString();
		}

		#endregion Type Info

		#region Scene Settings

		/// <summary>
		/// Gets all of the <see cref="SettingApplicabilityCondition"/>s for whom this <see cref="SettingField"/> is
		/// the parent of another setting's condition (adjacent children/descendants here)
		/// </summary>
		public IEnumerable<SettingApplicabilityCondition> GetDependents()
		{
			// Deferred iterator: nothing runs until the result is enumerated, and each enumeration
			// walks every field from SettingHelper.GetAllFields again and rebuilds each field's
			// condition arrays. Matching uses ParentType equal to this field's Type, so every
			// field sharing this Type gets the same results. If GetAllFields holds two fields with
			// the same child Type, each contributes its own copy of the same conditions.
			foreach (SettingField sf in SettingHelper.GetAllFields())
				foreach (SettingApplicabilityCondition sac in sf.GetApplicabilityConditions())
					if(sac.ParentType == Type)
						yield return sac;
		}

		/// <summary>
		/// Gets the conditions under which this <see cref="SettingField"/>'s visibility is made maintained, based on
		/// other's settings values
		/// </summary>
		public IList<SettingApplicabilityCondition> GetApplicabilityConditions()
		{
			// Builds a new array per call from a switch on Type. Each entry names one parent
			// SettingType and one parent value, with this field's Type as the child; several
			// entries with the same parent list the parent values that matter. How entries combine
			// is decided where SettingApplicabilityCondition is consumed. Worked count:
			// SpecialModes is the parent in 13 entries below, which is what GetDependents yields
			// for a SpecialModes field when each child Type appears once in GetAllFields.
			switch(Type)
			{
				case SettingType.DimmingRate:
					// Value 0 of DayLightingMode is labelled Harvesting in that encoding's table,
					// and 1 is DuskToDawn.
					return new[]{ApplicableIf(SettingType.DayLightingMode, 0)};
				case SettingType.SunlightDiscountFactor:
					// Both closed-loop methods: in the DaylightMethod table, 2 is Closed Loop
					// Continuous and 3 is Closed Loop - 1 Step.
					return new[]{ApplicableIf(SettingType.DaylightMethod, 3),
						ApplicableIf(SettingType.DaylightMethod, 2)};
				case SettingType.MicrophoneGracePeriod:
					// ApplicableUnless marks the condition with false; Microphonics value 1 is
					// labelled Disabled in its table.
					return new[]{ApplicableUnless(SettingType.Microphonics, 1)};
				case SettingType.SemiAutoGracePeriod:
					// SpecialModes value 2 is Semi-Auto in the SpecialModes_nLight, _Adura and
					// _nLightAir tables alike.
					return new[]{ApplicableIf(SettingType.SpecialModes, 2)};
				case SettingType.TimedOverrideDelay:
					// Four entries with two different parents. SpecialModes 3, 6 and 7 are Auto to
					// Override On, Manual to Override On and Manual to Override Normal in the
					// nLight table. OffPressTimedExpiration 1 is Enabled in its two-state table.
					// OffPressTimedExpiration is itself a child of SpecialModes further down, so
					// conditions can chain.
					return new[]{ApplicableIf(SettingType.SpecialModes, 3),
						ApplicableIf(SettingType.SpecialModes, 6),
						ApplicableIf(SettingType.SpecialModes, 7),
						ApplicableIf(SettingType.OffPressTimedExpiration, 1)};
				case SettingType.BlinkWarning:
					// The same SpecialModes values as TimedOverrideDelay, without the off-press
					// parent and in a different order; order carries no meaning inside this
					// method.
					return new[]{ApplicableIf(SettingType.SpecialModes, 6),
						ApplicableIf(SettingType.SpecialModes, 7),
						ApplicableIf(SettingType.SpecialModes, 3)};
				case SettingType.PredictiveGracePeriod:
				case SettingType.PredictiveExitTime:
					// Value 5 is Predictive Off in SpecialModes_nLight. That value is absent from
					// the _Adura table, which stops at 2, and from the _nLightAir table, which
					// skips it.
					return new[]{ApplicableIf(SettingType.SpecialModes, 5)};
				case SettingType.MloBroadcastChannel:
					// MloMode 1 is labelled Disabled in the MloMode table, and this entry is built
					// with ApplicableUnless.
					return new[]{ApplicableUnless(SettingType.MloMode, 1)};
				case SettingType.MloHigh:
				case SettingType.MloLow:
					// MloMode 9 and 10 are the two alternating modes, Dim Low/Dim High and Dim
					// High/Dim Low.
					return new[]{ApplicableIf(SettingType.MloMode, 9),
						ApplicableIf(SettingType.MloMode, 10)};
				case SettingType.OffPressTimedExpiration:
				case SettingType.OffPressOccupancyExpiration:
					// SpecialModes 1 is Normal and 5 is Predictive Off in the nLight table.
					return new[]{ApplicableIf(SettingType.SpecialModes, 1),
						ApplicableIf(SettingType.SpecialModes, 5)};
				case SettingType.SweepGracePeriod:
				case SettingType.SweepExitTime:
					// ButtonAction 3 is labelled Sweep in the ButtonAction table, and both sweep
					// settings depend on it.
					return new[]{ApplicableIf(SettingType.ButtonAction, 3)};
				case SettingType.PhotocellTransitionOn:
				case SettingType.PhotocellTransitionOff:
					// Three ApplicableUnless entries on three different parents: DayLightingMode 1
					// (DuskToDawn), AdcPhotocellOnOff 2 (On/Off Disable) and DaylightMethod 1
					// (None).
					return new[]{ApplicableUnless(SettingType.DayLightingMode, 1),
						ApplicableUnless(SettingType.AdcPhotocellOnOff, 2),
						ApplicableUnless(SettingType.DaylightMethod, 1)};
				case SettingType.PhotoControlDemo:
					// The same DaylightMethod 1 (None) entry as the photocell transitions, without
					// the other two parents.
					return new[]{ApplicableUnless(SettingType.DaylightMethod, 1)};
				case SettingType.DaylightLevelBright:
					// DaylightMethod 4 and 6 are Open Loop Continuous and Open Loop - 2 Steps.
					return new[]{ApplicableIf(SettingType.DaylightMethod, 4),
						ApplicableIf(SettingType.DaylightMethod, 6)};
				case SettingType.DaylightLevelDim:
					// Adds 3 and 5, the two 1 Step methods, to the bright level's 4 and 6, so
					// values 3 and 5 list the dim level but not the bright one.
					return new[]{ApplicableIf(SettingType.DaylightMethod, 4),
						ApplicableIf(SettingType.DaylightMethod, 6),
						ApplicableIf(SettingType.DaylightMethod, 3),
						ApplicableIf(SettingType.DaylightMethod, 5)};
				case SettingType.SetPointDim:
					// Every DaylightMethod value from 2 to 6, that is, each method except 0
					// Default and 1 None.
					return new[]{ApplicableIf(SettingType.DaylightMethod, 4),
						ApplicableIf(SettingType.DaylightMethod, 6),
						ApplicableIf(SettingType.DaylightMethod, 2),
						ApplicableIf(SettingType.DaylightMethod, 3),
						ApplicableIf(SettingType.DaylightMethod, 5)};
				case SettingType.SetPointBright:
					// Same values as DaylightLevelBright: only 4 and 6.
					return new[]{ApplicableIf(SettingType.DaylightMethod, 4),
						ApplicableIf(SettingType.DaylightMethod, 6)};
				case SettingType.PIRSensitivity:
					// OccupancyBroadcasting 2 is Enabled in that encoding's table, where 1 is
					// Disabled and 0 is Default.
					return new[]{ApplicableIf(SettingType.OccupancyBroadcasting, 2)};
				default:
					// Types without a case get an empty array rather than null, so loops such as
					// the one in GetDependents need no null check.
					return new SettingApplicabilityCondition[0];
			}
		}

		/// <summary>
		/// Returns a simplified instance for a condition where this class's setting is applicable to the
		/// provided condition type and value
		/// </summary>
		private SettingApplicabilityCondition ApplicableIf(SettingType parentType, int parentValue)
		{
			// Builds a condition with this field's Type as the child and true as the last
			// argument. The two helpers differ only in that flag, so what true and false mean is
			// settled in SettingApplicabilityCondition.
			return new SettingApplicabilityCondition(parentType, parentValue, Type, true);
		}

		/// <summary>
		/// Returns a simplified instance for a condition where this class's setting is not applicable to the
		/// provided condition type and value
		/// </summary>
		private SettingApplicabilityCondition ApplicableUnless(SettingType parentType, int parentValue)
		{
			// Same as ApplicableIf, but passes false as the last argument.
			return new SettingApplicabilityCondition(parentType, parentValue, Type, false);
		}

		#endregion Scene Settings

		#region Field Options

		/// <summary>
		/// Gets the list of values (possibly <see cref="SettingOption"/>s or <see cref="SettingEncoding"/> for a given <see cref="SettingType"/>.  This value may be empty if the <see cref="SettingDataType"/> is not <see cref="SettingDataType.Select"/>.
		/// </summary>
		/// <returns>Returns the list of valid values for field select using the <see cref="SettingType"/> to distinguish certain <see cref="SettingEncoding"/>s.  Returns an empty list if the <see cref="DataType"/> is not <see cref="SettingDataType.Select"/>.</returns>
		///@formatter:off
		private IList<SettingOption> GetOptions()
		{
			// Keyed on Encoding because encodings for similar settings carry different value sets:
			// TimeDelay_nLight stores 1 for "15 sec" while TimeDelay_Adura stores 15. Each case
			// returns a new array whose order is the display order. The number passed to
			// SettingOption is the stored value and need not follow that order. Encodings with no
			// case fall through to the empty array at the end.
			switch (Encoding)
			{
				//No options
				case SettingEncoding.LocalGroup1:
				case SettingEncoding.LocalGroup2:
				case SettingEncoding.LocalGroup3:
				case SettingEncoding.LocalGroup4:
				case SettingEncoding.LocalGroup5:
				case SettingEncoding.LocalGroup6:
				case SettingEncoding.LocalGroup7:
				case SettingEncoding.LocalGroup8:
				case SettingEncoding.LocalGroup9:
				case SettingEncoding.LocalGroup10:
				case SettingEncoding.CustomColor:
				case SettingEncoding.CustomColor1:
				case SettingEncoding.CustomColor2:
				case SettingEncoding.CustomColor3:
				case SettingEncoding.CustomColor4:
				case SettingEncoding.CustomColor5:
				case SettingEncoding.CustomColor6:
				case SettingEncoding.CustomColor7:
				case SettingEncoding.CustomColor8:
				case SettingEncoding.ColorTempGlobalTrackingChannels:
					// An explicitly empty list for group, custom color and color tracking channel
					// encodings. The Options getter may still replace it with a single Default
					// when the field has HasDefaultSetting and DataType is exactly Color.
					return new SettingOption[0];

				//Disabled, Enabled
				case SettingEncoding.AdaptiveColorEnable:
				case SettingEncoding.ColorTempGlobalTrackingEnable:
				case SettingEncoding.DimWhenHeld:
				case SettingEncoding.DimmingAlwaysOn:
				case SettingEncoding.InvertRelayLogic:
				case SettingEncoding.LoadFaultProtection:
				case SettingEncoding.LocalOccupancyOnly:
				case SettingEncoding.LocalPhotocellOnly:
				case SettingEncoding.LocalSwitchOnly:
				case SettingEncoding.OffPressOccupancyExpiration:
				case SettingEncoding.OffPressTimedExpiration:
				case SettingEncoding.RelayAlwaysOn:
				case SettingEncoding.TempFaultProtection:
				case SettingEncoding.ProfileRelayOn:
				case SettingEncoding.GlobalLedAlwaysOn:
				case SettingEncoding.LedAlwaysOn:
				case SettingEncoding.ProfileLedOn:
					// Two-state list with 0 Disabled and 1 Enabled and no Default entry. Contrast
					// the three-state lists further down, where 0 is Default, 1 Disabled and 2
					// Enabled.
					return new[]
					{
						new SettingOption(0, "Disabled"),
						new SettingOption(1, "Enabled")
					};

				//Channel 1 - 16 (Standard, Broadcast)
				case SettingEncoding.MloBroadcastChannel:
				case SettingEncoding.OccupancyBroadcastChannel:
				case SettingEncoding.PhotocellBroadcastChannel:
				case SettingEncoding.SwitchBroadcastChannel:
					// Broadcast channels store a single zero-based index: Channel n is stored as n
					// - 1, so Channel 16 is 15.
					return new[]
					{
						//index, value
						new SettingOption(0, "Channel 1"),
						new SettingOption(1, "Channel 2"),
						new SettingOption(2, "Channel 3"),
						new SettingOption(3, "Channel 4"),
						new SettingOption(4, "Channel 5"),
						new SettingOption(5, "Channel 6"),
						new SettingOption(6, "Channel 7"),
						new SettingOption(7, "Channel 8"),
						new SettingOption(8, "Channel 9"),
						new SettingOption(9, "Channel 10"),
						new SettingOption(10, "Channel 11"),
						new SettingOption(11, "Channel 12"),
						new SettingOption(12, "Channel 13"),
						new SettingOption(13, "Channel 14"),
						new SettingOption(14, "Channel 15"),
						new SettingOption(15, "Channel 16"),
					};

				//Channel 1 - 16 (Standard, Track)
				case SettingEncoding.ColorNumberSwitchTrackingChannels:
				case SettingEncoding.ColorTempSwitchTrackingChannels:
				case SettingEncoding.OccupancyTrackingChannels:
				case SettingEncoding.PhotocellTrackingChannels:
				case SettingEncoding.SpeedSwitchTrackingChannels:
				case SettingEncoding.SwitchTrackingChannels:
					// Tracking channels store one bit per channel, Channel n as 2^(n-1), so
					// several channels combine by adding their bits. Tracking Channels 1 and 3
					// stores 1 + 4 = 5, and all sixteen store 65535. This scheme differs from the
					// broadcast list above, so a value must not be copied between the two.
					return new[]
					{
						//index, value
						new SettingOption(1, "Channel 1"),
						new SettingOption(2, "Channel 2"),
						new SettingOption(4, "Channel 3"),
						new SettingOption(8, "Channel 4"),
						new SettingOption(16, "Channel 5"),
						new SettingOption(32, "Channel 6"),
						new SettingOption(64, "Channel 7"),
						new SettingOption(128, "Channel 8"),
						new SettingOption(256, "Channel 9"),
						new SettingOption(512, "Channel 10"),
						new SettingOption(1024, "Channel 11"),
						new SettingOption(2048, "Channel 12"),
						new SettingOption(4096, "Channel 13"),
						new SettingOption(8192, "Channel 14"),
						new SettingOption(16384, "Channel 15"),
						new SettingOption(32768, "Channel 16")
					};

				//Default, Disabled, MLO button press sequences
				case SettingEncoding.MloMode:
					// Values 2 to 10 carry a third string that describes the press sequence.
					// GetApplicabilityConditions ties MloHigh and MloLow to 9 and 10 here, and
					// MloBroadcastChannel to 1.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "2 State - Alternating", "Three button press sequence - A On B Off, A Off B On, A Off B Off"),
						new SettingOption(3, "2 State - Both A", "Three button press sequence - A On B Off, A On B On, A Off B Off"),
						new SettingOption(4, "3 State", "Four button press sequence - A On B Off, A Off B On, A On B On, A Off B Off"),
						new SettingOption(5, "2 State - Both B", "Three button press sequence - A Off B On, A On B On, A Off B Off"),
						new SettingOption(6, "A and B On", "Two button press sequence - A On B On, A Off B Off"),
						new SettingOption(7, "A On", "Two button press sequence - A On B Off, A Off B Off"),
						new SettingOption(8, "A and B On 100%", "Two button press sequence - A On 100% B On 100%, A Off B Off"),
						new SettingOption(9, "Dim Low/Dim High", "MLO option where button presses alternate between low and high dim level"),
						new SettingOption(10, "Dim High/Dim Low", "MLO option where button presses alternate between high and low dim level"),
					};

				//Default, Disabled, Option 1 - 4
				case SettingEncoding.NClassMode:
					// Option 1 to Option 4 are stored as 2 to 5, since 0 and 1 are taken by
					// Default and Disabled.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "Option 1", "Button 1 - A & B Lamps On, Button 2 - B Lamps On Only, Button 3 - Disables Occupancy Sensor for 1 Hour, Button 4 - Toggle C Lamps"),
						new SettingOption(3, "Option 2", "Button 1 - Toggle A Lamps, Button 2 - Toggle B Lamps, Button 3 - Disables Occupancy Sensor for 1 Hour, Button 4 - Toggle C Lamps"),
						new SettingOption(4, "Option 3", "Button 1 - A Lamps On Only, Button 2 - B Lamps On Only, Button 3 - Disables Occupancy Sensor for 1 Hour, Button 4 - Toggle C Lamps"),
						new SettingOption(5, "Option 4", "Button 1 - A & B Lamps On 100%, Button 2 - A & B Lamps ON 50%, Button 3 - Disables Occupancy Sensor for 1 Hour, Button 4 - Toggle C Lamps"),
					};

				//Default (Factory programmed 60 Hz), 60 Hz, 50 Hz
				case SettingEncoding.PcdFrequency:
					// Default is a separate entry from 60 Hz, so a stored 0 and a stored 1 are
					// different values even though the section comment calls the default 60 Hz.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "60 Hz"),
						new SettingOption(2, "50 Hz"),
					};

				//1% - 100%
				case SettingEncoding.DimmingLevel:
					// An index list, not raw percentages. Stored 1 is 1%, and from 2 upward each
					// step adds 5%, so stored n (n ≥ 2) is labelled 5 × (n − 1)%. Stored 11 is 50%
					// and stored 21 is 100%.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1%"),
						new SettingOption(2, "5%"),
						new SettingOption(3, "10%"),
						new SettingOption(4, "15%"),
						new SettingOption(5, "20%"),
						new SettingOption(6, "25%"),
						new SettingOption(7, "30%"),
						new SettingOption(8, "35%"),
						new SettingOption(9, "40%"),
						new SettingOption(10, "45%"),
						new SettingOption(11, "50%"),
						new SettingOption(12, "55%"),
						new SettingOption(13, "60%"),
						new SettingOption(14, "65%"),
						new SettingOption(15, "70%"),
						new SettingOption(16, "75%"),
						new SettingOption(17, "80%"),
						new SettingOption(18, "85%"),
						new SettingOption(19, "90%"),
						new SettingOption(20, "95%"),
						new SettingOption(21, "100%"),
					};

				//Off/Disabled, On/Enabled, etc.
				case SettingEncoding.AdrTracking:
				case SettingEncoding.ColorNumberSwTracking:
				case SettingEncoding.ColorTempSwTracking:
				case SettingEncoding.GlobalOccBroadcast:
				case SettingEncoding.GlobalOccTracking:
				case SettingEncoding.GlobalPCellBroadcast:
				case SettingEncoding.GlobalPCellTracking:
				case SettingEncoding.GlobalSwBroadcast:
				case SettingEncoding.GlobalSwTracking:
				case SettingEncoding.OccupancyBroadcasting:
				case SettingEncoding.OccupancyTracking:
				case SettingEncoding.PhotocellBroadcasting:
				case SettingEncoding.PhotocellTracking:
				case SettingEncoding.SceneEnable:
				case SettingEncoding.SpeedSwTracking:
				case SettingEncoding.SwitchBroadcasting:
				case SettingEncoding.SwitchTracking:
					// Three-state list where 2 is Enabled and 1 is Disabled, written Enabled
					// first. ApplicableIf(OccupancyBroadcasting, 2) depends on 2 meaning Enabled
					// here.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(2, "Enabled"),
						new SettingOption(1, "Disabled")
					};

				//Ignore, Visible, Hidden
				case SettingEncoding.PresetVisible:
				case SettingEncoding.SceneVisible:
				case SettingEncoding.WallPodVisible:
					// Ignore takes 0 here in place of Default.
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(1, "Visible"),
						new SettingOption(2, "Hidden")
					};

				//Normal/Test
				case SettingEncoding.PushButtonOperation:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Normal"),
						new SettingOption(2, "Output Testing"),
					};

				//Default, 0 sec - 1 min
				case SettingEncoding.SweepGracePeriod:
					// Index list with uneven steps: 0, 5, 10, 15 and 30 sec, then 1 min at stored
					// 6.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "0 sec"),
						new SettingOption(2, "5 sec"),
						new SettingOption(3, "10 sec"),
						new SettingOption(4, "15 sec"),
						new SettingOption(5, "30 sec"),
						new SettingOption(6, "1 min"),
					};

				//Default, Off-50%, 10%-100%
				case SettingEncoding.MloHigh:
				case SettingEncoding.MloLow:
				case SettingEncoding.PhotocellDimmingRangeHigh:
				case SettingEncoding.PhotocellDimmingRangeLow:
					// Shared by the MLO and photocell dimming range encodings. Stored 1 is Off,
					// and stored n from 2 to 11 is (n − 1) × 10%, so stored 6 is 50%.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Off"),
						new SettingOption(2, "10%"),
						new SettingOption(3, "20%"),
						new SettingOption(4, "30%"),
						new SettingOption(5, "40%"),
						new SettingOption(6, "50%"),
						new SettingOption(7, "60%"),
						new SettingOption(8, "70%"),
						new SettingOption(9, "80%"),
						new SettingOption(10, "90%"),
						new SettingOption(11, "100%"),
					};

				//Default, Normal, Reduced
				case SettingEncoding.ReducedTurnon:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Normal"),
						new SettingOption(2, "Reduced"),
					};

				//Default, Yes, No
				case SettingEncoding.ButtonEnabled:
					// Yes is 1 and No is 2, the reverse of MlvModeEnabled below.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Yes"),
						new SettingOption(2, "No")
					};

				//Default, No, Yes
				case SettingEncoding.MlvModeEnabled:
					// No value 2 appears in this list: No is 1 and Yes is 3.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "No"),
						new SettingOption(3, "Yes")
					};

				//Default - 10%-100%
				case SettingEncoding.OccupiedBrightLevel_Original:
				case SettingEncoding.UnoccupiedDimLevel_Original:
					// Stored n from 1 to 10 is labelled n × 10%.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "10%"),
						new SettingOption(2, "20%"),
						new SettingOption(3, "30%"),
						new SettingOption(4, "40%"),
						new SettingOption(5, "50%"),
						new SettingOption(6, "60%"),
						new SettingOption(7, "70%"),
						new SettingOption(8,"80%"),
						new SettingOption(9, "90%"),
						new SettingOption(10, "100%"),
					};

				//Default - 1%-100%
				case SettingEncoding.OccupiedBrightLevel_NioLed:
				case SettingEncoding.UnoccupiedDimLevel_NioLed:
					// NioLed adds 1%, 5% and 10% as stored 1, 11 and 12, while 20% to 100% keep
					// the _Original numbers 2 to 10. 10% is stored as 12 here but as 1 in the
					// _Original table, so values from the two encodings are not interchangeable.
					return new[]
						{
							new SettingOption(0, "Default"),
							new SettingOption(1, "1%"),
							new SettingOption(11, "5%"),
							new SettingOption(12, "10%"),
							new SettingOption(2, "20%"),
							new SettingOption(3, "30%"),
							new SettingOption(4, "40%"),
							new SettingOption(5, "50%"),
							new SettingOption(6, "60%"),
							new SettingOption(7, "70%"),
							new SettingOption(8,"80%"),
							new SettingOption(9, "90%"),
							new SettingOption(10, "100%"),
						};

				//Default, 15 sec - 2 hr
				case SettingEncoding.TimeDelay_nLight:
					// Stored 1 to 10 run from 15 sec to 20 min, then numbering jumps to 20 for 30
					// min and runs to 26 for 2 hr. Stored 11 to 19 have no entry.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "15 sec"),
						new SettingOption(2, "30 sec"),
						new SettingOption(3, "2.5 min"),
						new SettingOption(4, "5 min"),
						new SettingOption(5, "7.5 min"),
						new SettingOption(6, "10 min"),
						new SettingOption(7, "12.5 min"),
						new SettingOption(8, "15 min"),
						new SettingOption(9, "17.5 min"),
						new SettingOption(10, "20 min"),
						new SettingOption(20, "30 min"),
						new SettingOption(21, "45 min"),
						new SettingOption(22, "60 min"),
						new SettingOption(23, "1 hr 15 min"),
						new SettingOption(24, "1 hr 30 min"),
						new SettingOption(25, "1 hr 45 min"),
						new SettingOption(26, "2 hr"),
					};
				case SettingEncoding.TimeDelay_Adura:
					// The labels in the Adura lists follow a visible pattern: 15 and 30 are
					// seconds, 1xx values such as 105 and 160 are labelled 5 min and 60 min, and
					// 202 is labelled 2 hr. 175 and 190 are labelled 1 hr 15 min and 1 hr 30 min.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(15, "15 sec"),
						new SettingOption(30, "30 sec"),
						new SettingOption(102, "2 min"),
						new SettingOption(105, "5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
					};
				case SettingEncoding.TimeDelay_AduraVersion2:
					// Version 2 adds 1 min as 101 and the half-minute steps 2.5, 7.5, 12.5 and
					// 17.5 min as 162, 167, 172 and 177. Those four do not follow the
					// hundred-plus-minutes labelling of the other 1xx entries, so a stored value
					// cannot be computed from the minutes. Entries are listed by duration, not by
					// value.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(101, "1 min"),
						new SettingOption(102, "2 min"),
						new SettingOption(162, "2.5 min"),
						new SettingOption(105, "5 min"),
						new SettingOption(167, "7.5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(172, "12.5 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(177, "17.5 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
					};

				//Default, 15 sec - 2 hr, Disabled
				case SettingEncoding.IdleTimeUntilDim_nLight:
					// Same numbering as TimeDelay_nLight, plus 27 for Disabled.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "15 sec"),
						new SettingOption(2, "30 sec"),
						new SettingOption(3, "2.5 min"),
						new SettingOption(4, "5 min"),
						new SettingOption(5, "7.5 min"),
						new SettingOption(6, "10 min"),
						new SettingOption(7, "12.5 min"),
						new SettingOption(8, "15 min"),
						new SettingOption(9, "17.5 min"),
						new SettingOption(10, "20 min"),
						new SettingOption(20, "30 min"),
						new SettingOption(21, "45 min"),
						new SettingOption(22, "60 min"),
						new SettingOption(23, "1 hr 15 min"),
						new SettingOption(24, "1 hr 30 min"),
						new SettingOption(25, "1 hr 45 min"),
						new SettingOption(26, "2 hr"),
						new SettingOption(27, "Disabled"),
					};
				case SettingEncoding.IdleTimeUntilDim_Adura:
					// Identical to TimeDelay_Adura. Unlike the nLight idle-time list, it has no
					// Disabled entry.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(15, "15 sec"),
						new SettingOption(30, "30 sec"),
						new SettingOption(102, "2 min"),
						new SettingOption(105, "5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
					};
				case SettingEncoding.IdleTimeUntilDim_AduraVersion2:
					// Identical to TimeDelay_AduraVersion2.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(101, "1 min"),
						new SettingOption(102, "2 min"),
						new SettingOption(162, "2.5 min"),
						new SettingOption(105, "5 min"),
						new SettingOption(167, "7.5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(172, "12.5 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(177, "17.5 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
					};

				//Default, On/Off, Inhibit
				case SettingEncoding.PhotocellMode:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "On/Off"),
						new SettingOption(2, "Inhibit"),
					};

				//-200% - 200%
				///@formatter:on
				case SettingEncoding.DualZoneOffset:
					// Display order runs from -200% to 200%, but stored values do not. 1 to 21 are
					// -100% to 100% in 10% steps, so stored n is (n − 11) × 10% and 11 is 0%. 22
					// to 26 are 120% to 200%, and 27 to 31 are -200% to -120%, both in 20% steps.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(27, "-200%"),
						new SettingOption(28, "-180%"),
						new SettingOption(29, "-160%"),
						new SettingOption(30, "-140%"),
						new SettingOption(31, "-120%"),
						new SettingOption(1, "-100%"),
						new SettingOption(2, "-90%"),
						new SettingOption(3, "-80%"),
						new SettingOption(4, "-70%"),
						new SettingOption(5, "-60%"),
						new SettingOption(6, "-50%"),
						new SettingOption(7, "-40%"),
						new SettingOption(8, "-30%"),
						new SettingOption(9, "-20%"),
						new SettingOption(10, "-10%"),
						new SettingOption(11, "0%"),
						new SettingOption(12, "10%"),
						new SettingOption(13, "20%"),
						new SettingOption(14, "30%"),
						new SettingOption(15, "40%"),
						new SettingOption(16, "50%"),
						new SettingOption(17, "60%"),
						new SettingOption(18, "70%"),
						new SettingOption(19, "80%"),
						new SettingOption(20, "90%"),
						new SettingOption(21, "100%"),
						new SettingOption(22, "120%"),
						new SettingOption(23, "140%"),
						new SettingOption(24, "160%"),
						new SettingOption(25, "180%"),
						new SettingOption(26, "200%"),
					};

				///@formatter:off
				//Default, Sec
				case SettingEncoding.PredictiveGracePeriod:
					// Index list: stored 1 is 0 sec, 2 is 5 sec, and stored 3 to 8 are 10 to 60
					// sec in 10-second steps.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "0 sec"),
						new SettingOption(2, "5 sec"),
						new SettingOption(3, "10 sec"),
						new SettingOption(4, "20 sec"),
						new SettingOption(5, "30 sec"),
						new SettingOption(6, "40 sec"),
						new SettingOption(7, "50 sec"),
						new SettingOption(8, "60 sec"),
					};

				//Default, Off/0% - Max
				///@formatter:on
				case SettingEncoding.NightLightBrightness:
					// Same scheme as the MLO dimming range list: 1 is Off, and 2 to 11 rise in 10%
					// steps.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Off"),
						new SettingOption(2, "10%"),
						new SettingOption(3, "20%"),
						new SettingOption(4, "30%"),
						new SettingOption(5, "40%"),
						new SettingOption(6, "50%"),
						new SettingOption(7, "60%"),
						new SettingOption(8, "70%"),
						new SettingOption(9, "80%"),
						new SettingOption(10, "90%"),
						new SettingOption(11, "100%"),
					};

				//Default, Wall Pod Groups, Scenes, Sweep
				case SettingEncoding.ButtonAction:
					// Stored 3 is Sweep, the value SweepGracePeriod and SweepExitTime depend on.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Scene Control"),
						new SettingOption(2, "WallPod"),
						new SettingOption(3, "Sweep"),
					};

				//Default, 1-45s, 1-10m
				case SettingEncoding.SweepExitTime:
					// Uneven steps: 1 sec, then 15-second steps to 45 sec, then 1 to 5 min, and 10
					// min at stored 10.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1 sec"),
						new SettingOption(2, "15 sec"),
						new SettingOption(3, "30 sec"),
						new SettingOption(4, "45 sec"),
						new SettingOption(5, "1 min"),
						new SettingOption(6, "2 min"),
						new SettingOption(7, "3 min"),
						new SettingOption(8, "4 min"),
						new SettingOption(9, "5 min"),
						new SettingOption(10, "10 min"),
					};

				//Default, Disabled, Negative Only, Positive and Negative
				case SettingEncoding.FollowPhotocellMode:
					return new SettingOption[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "Enabled - Negative only", "User can decrease lighting level set by dimming photocell"),
						new SettingOption(3, "Enabled - Both Positive and Negative", "User can increase or decrease lighting level set by dimming photocell"),
					};

				//Default, 0-9 FC
				case SettingEncoding.SetPointOnesDigit:
					// Digit 0 is stored as 10 rather than 0, since 0 is Default; stored 1 to 9 are
					// 1 to 9 fc.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1 fc"),
						new SettingOption(2, "2 fc"),
						new SettingOption(3, "3 fc"),
						new SettingOption(4, "4 fc"),
						new SettingOption(5, "5 fc"),
						new SettingOption(6, "6 fc"),
						new SettingOption(7, "7 fc"),
						new SettingOption(8, "8 fc"),
						new SettingOption(9, "9 fc"),
						new SettingOption(10, "0 fc"),
					};

				//Default, Disabled/Enabled
				case SettingEncoding.BlinkWarning:
				case SettingEncoding.CloudDetection:
				case SettingEncoding.ProfileOverride:
				case SettingEncoding.StartToHigh:
					// Default 0, Disabled 1, Enabled 2 is the three-state layout shared by several
					// lists below, unlike the two-state list at the top, where Enabled is 1.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "Enabled"),
					};
				//Default, Slowest - Fastest
				case SettingEncoding.DimmingRate:
					// Five speeds stored 1 to 5, from Slowest to Fastest. This list labels 4
					// Faster, while DaylightDimmingRate labels 4 Fast.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Slowest"),
						new SettingOption(2, "Slow"),
						new SettingOption(3, "Normal"),
						new SettingOption(4, "Faster"),
						new SettingOption(5, "Fastest"),
					};

				//Default, 1-10
				case SettingEncoding.SunlightDiscountFactor_nLight:
					// Only the first two numeric entries and the last one are written out (1, 2,
					// 10), each with a third argument equal to its value. The same shape appears
					// in the other range tables below.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1", 1),
						new SettingOption(2, "2", 2),
						new SettingOption(10, "10", 10),
					};

				//Default, 0 - 900+ FC 12 values
				case SettingEncoding.SetPointTensDigit_Original:
					// Value 8 is Disable and 9 has no entry; 0 fc is stored as 10, as in the
					// ones-digit list. Values 6 and 7 jump to 100 and 200 fc.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "10 fc"),
						new SettingOption(2, "20 fc"),
						new SettingOption(3, "30 fc"),
						new SettingOption(4, "40 fc"),
						new SettingOption(5, "50 fc"),
						new SettingOption(6, "100 fc"),
						new SettingOption(7, "200 fc"),
						new SettingOption(8, "Disable"),
						new SettingOption(10, "0 fc"),
					};

				//Default, 0 - 900+ FC 16 values
				case SettingEncoding.SetPointTensDigit_Extended:
					// Extends _Original with 11 to 15, the fractional-ones variants for 0 to 4 fc.
					// Values 0 to 10 mean the same in both tables.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "10 fc"),
						new SettingOption(2, "20 fc"),
						new SettingOption(3, "30 fc"),
						new SettingOption(4, "40 fc"),
						new SettingOption(5, "50 fc"),
						new SettingOption(6, "100 fc"),
						new SettingOption(7, "200 fc"),
						new SettingOption(8, "Disable"),
						new SettingOption(10, "0 fc"),
						new SettingOption(11, "0 fc / fractional ones"),
						new SettingOption(12, "1 fc / fractional ones"),
						new SettingOption(13, "2 fc / fractional ones"),
						new SettingOption(14, "3 fc / fractional ones"),
						new SettingOption(15, "4 fc / fractional ones"),
					};

				//Default, Disabled/Enabled/Enabled - then auto set-point
				case SettingEncoding.HundredHourBurnIn_Photocell:
					// The photocell variant adds 3, Enabled - then auto set-point; the
					// non-photocell list below stops at 2.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "Enabled"),
						new SettingOption(3, "Enabled - then auto set-point"),
					};

				//Default, Disabled/Enabled
				case SettingEncoding.HundredHourBurnIn_NonPhotocell:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "Enabled"),
					};

				//Default, Permanent, Temporary, Temporary Override
				case SettingEncoding.WallPodDimmingAdjustments:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Permanent"),
						new SettingOption(2, "Temporary"),
						new SettingOption(3, "Temporary Override"),
					};

				//Default - 0 sec - 8 hr
				case SettingEncoding.SemiAutoGracePeriod_nLight:
					// Index list from 0 sec (stored 1) to 8 hr (stored 7), with uneven steps.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "0 sec"),
						new SettingOption(2, "5 sec"),
						new SettingOption(3, "15 sec"),
						new SettingOption(4, "1 hr"),
						new SettingOption(5, "2 hr"),
						new SettingOption(6, "4 hr"),
						new SettingOption(7, "8 hr"),
					};

				//Default, Normal, Override Off, Override On
				case SettingEncoding.Led:
				case SettingEncoding.Override:
					// Shared by Led and Override: 2 is Override OFF and 3 is Override ON.
					// SensorLed below keeps 1 and 2 with the same labels but has no 3.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Normal"),
						new SettingOption(2, "Override OFF"),
						new SettingOption(3, "Override ON"),
					};

				//Default, 45 sec - 25 min
				case SettingEncoding.PhotocellTransitionOn:
				case SettingEncoding.PhotocellTransitionOff_nLight:
					// Index list 1 to 7, from 45 sec to 25 min.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "45 sec"),
						new SettingOption(2, "2 min"),
						new SettingOption(3, "5 min"),
						new SettingOption(4, "10 min"),
						new SettingOption(5, "15 min"),
						new SettingOption(6, "20 min"),
						new SettingOption(7, "25 min"),
					};

				//Default, 15 sec - 2 hr, Never
				case SettingEncoding.PhotocellTransitionOff_Adura:
					// Uses the Adura labelling of seconds, 1xx and 2xx values, with 255 for Never.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(15, "15 sec"),
						new SettingOption(30, "30 sec"),
						new SettingOption(105, "5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
						new SettingOption(255, "Never"),
					};
				case SettingEncoding.PhotocellTransitionOff_AduraVersion2:
					// Version 2 adds 45 sec (45), 2 min (102) and 25 min (125).
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(15, "15 sec"),
						new SettingOption(30, "30 sec"),
						new SettingOption(45, "45 sec"),
						new SettingOption(102, "2 min"),
						new SettingOption(105, "5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(125, "25 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
						new SettingOption(255, "Never"),
					};

				//Default, 0 sec - 2 hr
				case SettingEncoding.SemiAutoGracePeriod_Adura:
					// 0 sec is stored as 255 and listed right after Default. The same number means
					// Never in the Adura photocell transition lists, so its meaning depends on the
					// encoding.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(255, "0 sec"),
						new SettingOption(15, "15 sec"),
						new SettingOption(30, "30 sec"),
						new SettingOption(105, "5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
					};

				//Default, 0 sec - 8 hr
				case SettingEncoding.SemiAutoGracePeriod_AduraVersion2:
					// Adds 5 and 10 sec and 4 and 8 hr (204, 208) to the Adura list.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(255, "0 sec"),
						new SettingOption(5, "5 sec"),
						new SettingOption(10, "10 sec"),
						new SettingOption(15, "15 sec"),
						new SettingOption(30, "30 sec"),
						new SettingOption(105, "5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
						new SettingOption(204, "4 hr"),
						new SettingOption(208, "8 hr"),
					};

				//15 sec - 2 hr
				case SettingEncoding.SlowRampRate_Original:
					// No Default entry: the first option is 15 sec, so a stored 0 has no label
					// here.
					return new[]
					{
						new SettingOption(15, "15 sec"),
						new SettingOption(30, "30 sec"),
						new SettingOption(105, "5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
					};
				case SettingEncoding.SlowRampRate_Version2:
					// Version 2 inserts 1 and 2 min (101, 102).
					return new[]
					{
						new SettingOption(15, "15 sec"),
						new SettingOption(30, "30 sec"),
						new SettingOption(101, "1 min"),
						new SettingOption(102, "2 min"),
						new SettingOption(105, "5 min"),
						new SettingOption(110, "10 min"),
						new SettingOption(115, "15 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(175, "1 hr 15 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
					};

				//15 min - 2 hr, Never
				case SettingEncoding.SensorTimeout:
					// Starts at 15 min, skips 1 hr 15 min (175), and uses 255 for Never.
					return new[]
					{
						new SettingOption(115, "15 min"),
						new SettingOption(120, "20 min"),
						new SettingOption(130, "30 min"),
						new SettingOption(145, "45 min"),
						new SettingOption(160, "60 min"),
						new SettingOption(190, "1 hr 30 min"),
						new SettingOption(202, "2 hr"),
						new SettingOption(255, "Never"),
					};

				//Default, None, Closed/Open Loop methods
				case SettingEncoding.DaylightMethod:
					// Many applicability conditions refer to these values: 1 None is excluded for
					// the photocell transitions and PhotoControlDemo, 2 and 3 are the closed-loop
					// methods, and 4 to 6 are open-loop.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "None"),
						new SettingOption(2, "Closed Loop Continuous"),
						new SettingOption(3, "Closed Loop - 1 Step"),
						new SettingOption(4, "Open Loop Continuous"),
						new SettingOption(5, "Open Loop - 1 Step"),
						new SettingOption(6, "Open Loop - 2 Steps"),
					};

				///@formatter:off
				//Default, 110%-200%
				case SettingEncoding.DualZoneOffPoint:
					// Stored n from 1 to 10 is 100% + n × 10%, so stored 5 is 150%.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "110%"),
						new SettingOption(2, "120%"),
						new SettingOption(3, "130%"),
						new SettingOption(4, "140%"),
						new SettingOption(5, "150%"),
						new SettingOption(6, "160%"),
						new SettingOption(7, "170%"),
						new SettingOption(8, "180%"),
						new SettingOption(9, "190%"),
						new SettingOption(10, "200%"),
					};

				//Default, Stepped Dimming Mode, Stepped Dimming Mode - Never Off, Offset Mode, Fan Mode
				case SettingEncoding.DualZonePhotocellMode:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Stepped Dimming Mode", "Use associated relays to meet photocell Set-Point requirements."),
						new SettingOption(2, "Stepped Dimming Mode - Never Off", "Use associated relays to meet photocell Set-Point requirements, but always leave at least one relay on."),
						new SettingOption(3, "Offset Mode", "Dual Zone photocell mode where Zone 2's set-point is a selected percentage higher than Zones 1's set-point"),
						new SettingOption(4, "Fan Mode", "Dual Zone photocell mode where Zone 2's photocell control is disabled"),
					};

				//Default, 0-60 sec
				case SettingEncoding.MicrophoneGracePeriod:
					// Stored n from 1 to 7 is (n − 1) × 10 sec.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "0 sec"),
						new SettingOption(2, "10 sec"),
						new SettingOption(3, "20 sec"),
						new SettingOption(4, "30 sec"),
						new SettingOption(5, "40 sec"),
						new SettingOption(6, "50 sec"),
						new SettingOption(7, "60 sec"),
					};

				//Default, Normal, Medium, Low, Disabled
				case SettingEncoding.Microphonics:
					// Disabled is stored as 1 but listed last, after Normal 2, Medium 3 and Low 4.
					// MicrophoneGracePeriod uses ApplicableUnless on that 1.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(2, "Normal"),
						new SettingOption(3, "Medium"),
						new SettingOption(4, "Low"),
						new SettingOption(1, "Disabled"),
					};

				//Default, Disabled/Enabled
				case SettingEncoding.MicrophoneEnabled:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "Enabled"),
					};

				//Default - 5 sec - 30 sec
				case SettingEncoding.PredictiveExitTime:
					// Stored 1 to 6 are 5 to 10 sec, one second apart; 7 to 9 jump to 15, 20 and
					// 30 sec.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "5 sec"),
						new SettingOption(2, "6 sec"),
						new SettingOption(3, "7 sec"),
						new SettingOption(4, "8 sec"),
						new SettingOption(5, "9 sec"),
						new SettingOption(6, "10 sec"),
						new SettingOption(7, "15 sec"),
						new SettingOption(8, "20 sec"),
						new SettingOption(9, "30 sec"),
					};

				///@formatter:on
				//Default, Normal, Semi-Auto, Auto to Override On, Manual On to Full Auto, Predictive Off, Manual to Override On, Manual to Override Normal
				case SettingEncoding.SpecialModes_nLight:
					// Value 5, Predictive Off, is the parent value for the predictive and
					// off-press settings. The _Adura and _nLightAir lists below omit it.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Normal"),
						new SettingOption(2, "Semi-Auto", "Requires the occupant to manually turn the lights on, while having them turn off automatically by a sensor"),
						new SettingOption(3, "Auto to Override On", "Lights are turned on initially by occupant detection but then left in the Override On state"),
						new SettingOption(4, "Manual On to Full Auto", "Initially requires the occupant to manually turn on the lights, after which the sensor assumes full on/off control"),
						new SettingOption(5, "Predictive Off", "Check for occupancy after lights are turned off, putting lights in Override Off if occupied, and Auto On otherwise."),
						new SettingOption(6, "Manual to Override On", "Requires the occupant to manually turn on the lights which then stay in the Override On state"),
						new SettingOption(7, "Manual to Override Normal", "Enforces the timed override delay with the device in normal mode, after which the device will go off"),
					};

				case SettingEncoding.SpecialModes_Adura:
					// Only Default, Normal and Semi-Auto. Values 3 to 7, used as parent values for
					// other settings, do not appear.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Normal"),
						new SettingOption(2, "Semi-Auto", "Requires the occupant to manually turn the lights on, while having them turn off automatically by a sensor"),
					};

				//Default, Disable(ignore input)
				case SettingEncoding.NioInput_Original:
					// Maintained and Momentary variants sit on adjacent values, maintained first.
					// The keyswitch list below drops that split and renumbers, so 3 is Scene mode
					// - Momentary here but WallPod mode there.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled", "nIO Input is disabled and data from input wires will be ignored"),
						new SettingOption(2, "Scene mode - Maintained", "Mode where preprogrammed settings are run on devices within a local zone when an open/close style switch is sensed from the connected device"),
						new SettingOption(3, "Scene mode - Momentary", "Mode where preprogrammed settings are run on devices within a local zone when a pulse style switch is sensed from the connected device"),
						new SettingOption(4, "WallPod mode - Maintained", "Mode that creates an equivalent WallPod signal when an open/close style switch is sensed from the connected device"),
						new SettingOption(5, "WallPod mode - Momentary", "Mode that creates an equivalent WallPod signal when a pulse style switch is sensed from the connected device"),
						new SettingOption(6, "Sweep Time Delays - Maintained", "Mode that sets the remaining time delay for all devices on Gateway when an open/close style switch is sensed from the connected device"),
						new SettingOption(7, "Sweep Time Delays - Momentary", "Mode that sets the remaining time delay for all devices on Gateway when a pulse style switch is sensed from the connected device"),
						new SettingOption(8, "Broadcast Analog Input", "Input mode that senses a 0-10 VDC input"),
					};

				case SettingEncoding.NioInput_Keyswitch:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled", "nIO Input is disabled and data from input wires will be ignored"),
						new SettingOption(2, "Scene mode", "Mode where preprogrammed settings are run on devices within a local zone when an open/close style switch is sensed from the connected device"),
						new SettingOption(3, "WallPod mode", "Mode that creates an equivalent WallPod signal when an open/close style switch is sensed from the connected device"),
						new SettingOption(4, "Sweep Time Delays", "Mode that sets the remaining time delay for all devices on Gateway when an open/close style switch is sensed from the connected device"),
					};

				//Default, Dimming and/or On/Off
				case SettingEncoding.NioRlxInput_Original:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Dimming Only"),
						new SettingOption(2, "On/Off Only"),
						new SettingOption(3, "Dimming and On/Off"),
					};

				case SettingEncoding.NioRlxInput_Extended:
					// Extended keeps 0 to 3 exactly as in _Original and adds 4 and 5.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Dimming Only"),
						new SettingOption(2, "On/Off Only"),
						new SettingOption(3, "Dimming and On/Off"),
						new SettingOption(4, "On/Raise Only"),
						new SettingOption(5, "Off/Lower Only"),
					};

				//Default, 5-25 Sec.
				case SettingEncoding.LouverStrokeTime:
					// Stored n from 1 to 21 is n + 4 seconds, so 1 is 5 Sec. and 21 is 25 Sec.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "5 Sec."),
						new SettingOption(2, "6 Sec."),
						new SettingOption(3, "7 Sec."),
						new SettingOption(4, "8 Sec."),
						new SettingOption(5, "9 Sec."),
						new SettingOption(6, "10 Sec."),
						new SettingOption(7, "11 Sec."),
						new SettingOption(8, "12 Sec."),
						new SettingOption(9, "13 Sec."),
						new SettingOption(10, "14 Sec."),
						new SettingOption(11, "15 Sec."),
						new SettingOption(12, "16 Sec."),
						new SettingOption(13, "17 Sec."),
						new SettingOption(14, "18 Sec."),
						new SettingOption(15, "19 Sec."),
						new SettingOption(16, "20 Sec."),
						new SettingOption(17, "21 Sec."),
						new SettingOption(18, "22 Sec."),
						new SettingOption(19, "23 Sec."),
						new SettingOption(20, "24 Sec."),
						new SettingOption(21, "25 Sec."),
					};

				//Default, 1/8 - 3/4 Sec.
				case SettingEncoding.LouverPhotocellPulse:
				case SettingEncoding.LouverSwitchPulse:
					// Stored n from 1 to 6 is n/8 of a second, labelled in lowest terms: 2 is 1/4
					// and 6 is 3/4.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1/8 Sec."),
						new SettingOption(2, "1/4 Sec."),
						new SettingOption(3, "3/8 Sec."),
						new SettingOption(4, "1/2 Sec."),
						new SettingOption(5, "5/8 Sec."),
						new SettingOption(6, "3/4 Sec."),
					};

				//Default, 1-10 Sec. (range)
				case SettingEncoding.LouverPhotocellDelay:
				case SettingEncoding.LouverSwitchDelay:
					// Range shape again: Default, then 1, 2 and 10 with third arguments. The
					// format string for these encodings appends " Sec." to the value.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1 Sec.", 1),
						new SettingOption(2, "2 Sec.", 2),
						new SettingOption(10, "10 Sec.", 10),
					};

				//Default, Disabled/Enabled
				case SettingEncoding.UnlimitedPhotocellDimming:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "Enabled"),
					};

				case SettingEncoding.MaintainDimLevelWhenVacant:
					// No is 1 and Yes is 2, each with a description.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "No", "Turns lights off and sets dimming output to 0V when off signal from sensor is received."),
						new SettingOption(2, "Yes", "Keeps lights on and at unoccupied dim level even if off signal from sensor is received."),
					};

				case SettingEncoding.AdcPhotocellOnOff:
					// On/Off Disable is 2, the value the photocell transition settings are
					// excluded on.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "On/Off Enable"),
						new SettingOption(2, "On/Off Disable"),
					};

				case SettingEncoding.SpecialSwitchTrackingMode:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Normal", "Device will follow switch on/off commands"),
						new SettingOption(2, "Ignore Offs", "Device will ignore switch off commands"),
						new SettingOption(3, "Ignore Ons", "Device will ignore switch on commands"),
						new SettingOption(4, "Ignore Offs & Ons", "Device will ignore switch on and off commands"),
					};

				case SettingEncoding.LampType:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Fluorescent"),
						new SettingOption(2, "Incandescent"),
						new SettingOption(3, "Magnetic Low Voltage"),
					};

				case SettingEncoding.N80n100:
					// No Default: 0 is n100 and 1 is n80, the reverse of the order in the encoding
					// name.
					return new[]
					{
						new SettingOption(0, "n100"),
						new SettingOption(1, "n80"),
					};

				case SettingEncoding.DimmingCurve:
					// 0 is Log and 1 is Linear, with no Default entry.
					return new[]
					{
						new SettingOption(0, "Log"),
						new SettingOption(1, "Linear"),
					};

				//Closed, Open, Unchanged
				case SettingEncoding.RelayEndState:
				case SettingEncoding.OverrideInputState:
					// Closed 0, Open 1, Unchanged 2, shared by both encodings.
					return new[]
					{
						new SettingOption(0, "Closed"),
						new SettingOption(1, "Open"),
						new SettingOption(2, "Unchanged"),
					};

				//50 mSec, 1-5 sec
				case SettingEncoding.RelayThrowDelay:
					return new[]
					{
						//0 is default
						new SettingOption(0, "50 mSec"),
						new SettingOption(1, "1 sec"),
						new SettingOption(2, "2 sec"),
						new SettingOption(3, "3 sec"),
						new SettingOption(4, "4 sec"),
						new SettingOption(5, "5 sec"),
					};

				//Option list
				case SettingEncoding.DeadbandExternalPcell:
					// Stored n from 0 to 5 is n × 0.5 V.
					return new[]
					{
						new SettingOption(0, "0V"),
						new SettingOption(1, "0.5V"),
						new SettingOption(2, "1.0V"),
						new SettingOption(3, "1.5V"),
						new SettingOption(4, "2.0V"),
						new SettingOption(5, "2.5V"),
					};

				//Off/On, 1%-100%
				case SettingEncoding.AdrSheddingMax_Granular:
				case SettingEncoding.AdrSheddingMedium_Granular:
				case SettingEncoding.AdrSheddingLow_Granular:
					// Range shape with Off/On at 0, which has no third argument, followed by 1, 2
					// and 100. The format string for these encodings shows the value with a
					// percent sign.
					return new[]
					{
						new SettingOption(0, "Off/On"),
						new SettingOption(1, "1%", 1),
						new SettingOption(2, "2%", 2),
						new SettingOption(100, "100%", 100),
					};

				//Off/On, 5%-100% in 5% steps
				case SettingEncoding.AdrSheddingMax_Limited:
				// The _Limited encodings store the same percentages differently from the _Granular
				// ones: 50% is stored as 10 here but as 50 in the granular range, so a value read
				// under one encoding must not be shown with the other's table.
				case SettingEncoding.AdrSheddingMedium_Limited:
				case SettingEncoding.AdrSheddingLow_Limited:
					// Values run from 1 (5%) to 20 (100%), one value per 5% step.
					return new[]
					{
						new SettingOption(0, "Off/On"),
						new SettingOption(1, "5%"),
						new SettingOption(2, "10%"),
						new SettingOption(3, "15%"),
						new SettingOption(4, "20%"),
						new SettingOption(5, "25%"),
						new SettingOption(6, "30%"),
						new SettingOption(7, "35%"),
						new SettingOption(8, "40%"),
						new SettingOption(9, "45%"),
						new SettingOption(10, "50%"),
						new SettingOption(11, "55%"),
						new SettingOption(12, "60%"),
						new SettingOption(13, "65%"),
						new SettingOption(14, "70%"),
						new SettingOption(15, "75%"),
						new SettingOption(16, "80%"),
						new SettingOption(17, "85%"),
						new SettingOption(18, "90%"),
						new SettingOption(19, "95%"),
						new SettingOption(20, "100%"),
					};

				//Option List
				case SettingEncoding.OccupancyPirSensitivity:
					// 0 Low, 1 Medium, 2 High. The separate PIRSensitivity encoding is a 0 to 100
					// range instead.
					return new[]
					{
						new SettingOption(0, "Low"),
						new SettingOption(1, "Medium"),
						new SettingOption(2, "High"),
					};

				///@formatter:off
				//No Voltage Selected, 120 - 480 VAC
				case SettingEncoding.LineVoltageExt:
					// 0 means no voltage selected; 1 to 6 are six voltages in ascending order.
					return new[]
					{
						new SettingOption(0, "No Voltage Selected"),
						new SettingOption(1, "120 VAC"),
						new SettingOption(2, "208 VAC"),
						new SettingOption(3, "240 VAC"),
						new SettingOption(4, "277 VAC"),
						new SettingOption(5, "347 VAC"),
						new SettingOption(6, "480 VAC"),
					};

				case SettingEncoding.PhaseCutDimmingType:
					{
						// The extra braces only open a block around the return; the case behaves
						// like the others.
						return new[]
					{
						new SettingOption(0, "Forward Phase"),
						new SettingOption(1, "Reverse Phase"),
						new SettingOption(2, "No Dimming"),
					};
				}

				case SettingEncoding.DayLightingMode:
					// 0 Harvesting and 1 DuskToDawn. DimmingRate depends on 0, and the photocell
					// transitions are excluded on 1.
					return new[]
					{
						new SettingOption(0, "Harvesting"),
						new SettingOption(1, "DuskToDawn"),
					};

				case SettingEncoding.ExternalOccupancySensorType:
					return new[]
					{
						new SettingOption(0, "OccupancyHigh"),
						new SettingOption(1, "OccupancyLow"),
					};

				///@formatter:on
				//Ignore, 15 sec - 10 min, Never
				case SettingEncoding.ScreenBacklightTimeout:
				case SettingEncoding.ScreenSaverTimeout:
				case SettingEncoding.SetupScreenTimeout:
					// Shared by three screen timeouts; 0 Ignore and 9 Never bracket eight
					// durations.
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(1, "15 sec"),
						new SettingOption(2, "30 sec"),
						new SettingOption(3, "45 sec"),
						new SettingOption(4, "1 min"),
						new SettingOption(5, "2 min"),
						new SettingOption(6, "3 min"),
						new SettingOption(7, "5 min"),
						new SettingOption(8, "10 min"),
						new SettingOption(9, "Never"),
					};
				case SettingEncoding.ScreenBacklightTimeoutUTS:
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(1, "1 min"),
						new SettingOption(2, "2 min"),
						new SettingOption(3, "5 min"),
						new SettingOption(4, "15 min"),
						new SettingOption(5, "30 min"),
						new SettingOption(6, "Never"),
					};
				case SettingEncoding.ScreenBacklightTimeoutDTC:
					// The DTC backlight list stops at 30 min with no Never. The list below, for
					// the screen saver, setup and DTC screen-off encodings, ends at 60 min.
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(1, "1 min"),
						new SettingOption(2, "2 min"),
						new SettingOption(3, "5 min"),
						new SettingOption(4, "15 min"),
						new SettingOption(5, "30 min"),
					};
				case SettingEncoding.ScreenSaverTimeoutUTS:
				case SettingEncoding.SetupScreenTimeoutUTS:
				case SettingEncoding.ScreenOffTimeoutDTC:
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(1, "1 min"),
						new SettingOption(2, "2 min"),
						new SettingOption(3, "5 min"),
						new SettingOption(4, "15 min"),
						new SettingOption(5, "30 min"),
						new SettingOption(6, "60 min"),
					};

				case SettingEncoding.NIOBTOutputPower:
					// Eight transmit power steps stored 0 to 7, from lowest to highest.
					return new SettingOption[] {
						new SettingOption(0, "-15 dBm"),
						new SettingOption(1, "-11.7 dBm"),
						new SettingOption(2, "-8.4 dBm"),
						new SettingOption(3, "-5.1 dBm"),
						new SettingOption(4, "-2.1 dBm"),
						new SettingOption(5, "+1.4 dBm"),
						new SettingOption(6, "+4.7 dBm"),
						new SettingOption(7, "+8.0 dBm")
					};

				case SettingEncoding.MomentaryRelay:
					return new SettingOption[] {
						new SettingOption(0, "Normal", "Normal relay functionality"),
						new SettingOption(1, "Momentary ON", "Toggle relay for 1 second on switch exert ON or transition to occupied"),
						new SettingOption(2, "Momentary OFF", "Toggle relay for 1 second on switch exert OFF or transition to vacant"),
					};

				//Default, 1-100
				case SettingEncoding.MaxLightOutput:
					// Range shape: Default 0, then 1, 2 and 100 with third arguments.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1", 1),
						new SettingOption(2, "2", 2),
						new SettingOption(100, "100", 100),
					};

				//0-100
				case SettingEncoding.PIRSensitivity:
					// Unlike most range tables, 0 is itself a range entry with a third argument
					// rather than a Default.
					return new[]
					{
						new SettingOption(0, "0", 0),
						new SettingOption(1, "1", 1),
						new SettingOption(100, "100", 100),
					};

				//Random/Numbered, pattern numbers
				case SettingEncoding.PatternNumber9Cell:
					// The three pattern lists share 0 Random/Numbered and differ only in the last
					// value: 92, 18 and 4 for 9, 5 and 3 cells.
					return new[]
					{
						new SettingOption(0, "Random/Numbered"),
						new SettingOption(1, "1", 1),
						new SettingOption(2, "2", 2),
						new SettingOption(92, "92", 92),
					};
				case SettingEncoding.PatternNumber5Cell:
					return new[]
					{
						new SettingOption(0, "Random/Numbered"),
						new SettingOption(1, "1", 1),
						new SettingOption(2, "2", 2),
						new SettingOption(18, "18", 18),
					};
				case SettingEncoding.PatternNumber3Cell:
					return new[]
					{
						new SettingOption(0, "Random/Numbered"),
						new SettingOption(1, "1", 1),
						new SettingOption(2, "2", 2),
						new SettingOption(4, "4", 4),
					};

				//0.0 - 6000.0 FC
				case SettingEncoding.InputDeadbandTrim:
				// Stored values are tenths of a foot-candle: 0, 1 and 60000 are labelled 0.0, 0.1
				// and 6000.0 FC.
				case SettingEncoding.InputHighTrim:
				case SettingEncoding.InputLowTrim:
				case SettingEncoding.InputMiddleTrim:
				case SettingEncoding.MorningSunInhibit:
					///@formatter:off
					return new[]
					{
						new SettingOption(0, "0.0 FC", 0),
						new SettingOption(1, "0.1 FC", 1),
						new SettingOption(60000, "6000.0 FC", 60000),
					};

				//0.7 - 10 V
				case SettingEncoding.HighEndInputTrim:
				case SettingEncoding.HighEndTrim_LowVoltage:
				case SettingEncoding.LowEndInputTrim:
				case SettingEncoding.LowEndTrim_LowVoltage:
				case SettingEncoding.MiddleInputTrim:
					// Tenths of a volt, from 7 (0.7 V) to 100 (10 V).
					return new[]
					{
						new SettingOption(7, "0.7 V", 7),
						new SettingOption(8, "0.8 V", 8),
						new SettingOption(100, "10 V", 100),
					};

				//10 - 120 V
				case SettingEncoding.HighEndTrim_Pcd:
				case SettingEncoding.LowEndTrim_Pcd:
					// Whole volts from 10 to 120; these two encodings take their format string
					// from the override.
					return new[]
					{
						new SettingOption(10, "10 V", 10),
						new SettingOption(11, "11 V", 11),
						new SettingOption(120, "120 V", 120),
					};

				//10 - 277 V
				case SettingEncoding.HighEndTrim_Pcd_277:
				case SettingEncoding.LowEndTrim_Pcd_277:
					// Whole volts from 10 to 277, shown with the plain " V" template.
					return new[]
					{
						new SettingOption(10, "10 V", 10),
						new SettingOption(11, "11 V", 11),
						new SettingOption(277, "277 V", 277),
					};

				//Custom levels (range as above)
				case SettingEncoding.ColorTemperaturePercent:
				case SettingEncoding.OccupiedBrightLevel_Granular:
				case SettingEncoding.UnoccupiedDimLevel_Granular:
				case SettingEncoding.TimeClockFadeLevel:
					// Default followed by a 1 to 100 percent range.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1%", 1),
						new SettingOption(2, "2%", 2),
						new SettingOption(100, "100%", 100),
					};

				//Default, 1%-100%, Off/On
				case SettingEncoding.ColorNumber:
				case SettingEncoding.SpeedPercent:
					// Adds 101 Off/On after the end of the range. It has no third argument, unlike
					// 1, 2 and 100.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1%", 1),
						new SettingOption(2, "2%", 2),
						new SettingOption(100, "100%", 100),
						new SettingOption(101, "Off/On"),
					};

				//Default, 1%-100%
				case SettingEncoding.DaylightLevelBright:
				case SettingEncoding.DaylightLevelDim:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1%", 1),
						new SettingOption(2, "2%", 2),
						new SettingOption(100, "100%", 100),
					};

				//Default, Disabled, Enabled	Disables/Enables daylighting based on Set Point
				case SettingEncoding.PhotoControlDemo:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "Enabled"),
					};

				//Default, 0.1-0.9, 1-10
				case SettingEncoding.SunlightDiscountFactor_Adura:
					// Fractions 0.1 to 0.9 are stored as 129 to 137 and listed first, and whole
					// numbers 1 to 10 are stored as themselves. Stored 128 + k is labelled 0.k, so
					// 133 is 0.5.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(129, "0.1"),
						new SettingOption(130, "0.2"),
						new SettingOption(131, "0.3"),
						new SettingOption(132, "0.4"),
						new SettingOption(133, "0.5"),
						new SettingOption(134, "0.6"),
						new SettingOption(135, "0.7"),
						new SettingOption(136, "0.8"),
						new SettingOption(137, "0.9"),
						new SettingOption(1, "1"),
						new SettingOption(2, "2"),
						new SettingOption(3, "3"),
						new SettingOption(4, "4"),
						new SettingOption(5, "5"),
						new SettingOption(6, "6"),
						new SettingOption(7, "7"),
						new SettingOption(8, "8"),
						new SettingOption(9, "9"),
						new SettingOption(10, "10"),
					};

				//Default, Slowest, Slow, Normal, Fast, Fastest
				case SettingEncoding.DaylightDimmingRate:
					return new[]
						{
							new SettingOption(0, "Default"),
							new SettingOption(1, "Slowest"),
							new SettingOption(2, "Slow"),
							new SettingOption(3, "Normal"),
							new SettingOption(4, "Fast"),
							new SettingOption(5, "Fastest"),
						};

				//Off/On, 1%-100%
				case SettingEncoding.AdrLevelHigh:
				case SettingEncoding.AdrLevelLow:
				case SettingEncoding.AdrLevelMedium:
					// Off/On at 0, followed by the 1 to 100 percent range.
					return new[]
					{
						new SettingOption(0, "Off/On"),
						new SettingOption(1, "1%", 1),
						new SettingOption(2, "2%", 2),
						new SettingOption(100, "100%", 100),
					};

				//1%-100%
				case SettingEncoding.HighEndTrim_Digital:
				case SettingEncoding.LowEndTrim_Digital:
				case SettingEncoding.HighEndAduraTrim:
				case SettingEncoding.LowEndAduraTrim:
					// No Default and no zero: the list starts at 1%.
					return new[]
					{
						new SettingOption(1, "1%", 1),
						new SettingOption(2, "2%", 2),
						new SettingOption(100, "100%", 100),
					};

				//Default, Disabled, 0.5 - 300 seconds
				case SettingEncoding.FadeDownTimeOccupancy:
				case SettingEncoding.FadeOffTime:
				case SettingEncoding.FadeOnTime:
					// Index list: stored 2 to 11 run from 0.5 to 5 seconds in half-second steps,
					// so stored n is (n − 1) × 0.5 s. Then 12 is 30 seconds and 13 is 300 seconds.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "0.5 Seconds"),
						new SettingOption(3, "1 second"),
						new SettingOption(4, "1.5 seconds"),
						new SettingOption(5, "2 seconds"),
						new SettingOption(6, "2.5 seconds"),
						new SettingOption(7, "3 seconds"),
						new SettingOption(8, "3.5 seconds"),
						new SettingOption(9, "4 seconds"),
						new SettingOption(10, "4.5 seconds"),
						new SettingOption(11, "5 seconds"),
						new SettingOption(12, "30 seconds"),
						new SettingOption(13, "300 seconds"),
					};

				//None, Run
				case SettingEncoding.AutoSetPoint:
					return new[]
					{
						new SettingOption(0, "None"),
						new SettingOption(1, "Run"),
					};

				//Driver binding 1-4
				case SettingEncoding.RevolutionBinding:
					// No zero entry; binding numbers 1 to 4 are stored as themselves.
					return new[]
					{
						new SettingOption(1, "1"),
						new SettingOption(2, "2"),
						new SettingOption(3, "3"),
						new SettingOption(4, "4"),
					};

				//Ignore, Setup Only, Always, Never
				case SettingEncoding.GfxPasswordProtection:
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(1, "Setup Only"),
						new SettingOption(2, "Always"),
						new SettingOption(3, "Never"),
					};

				//Default, 1-900 fc (range)
				case SettingEncoding.SetPointBright_Original:
				case SettingEncoding.SetPointDim_Original:
					// Every value is written out, each with a third argument equal to the value: 1
					// to 100 fc in steps of 1, 110 to 200 in steps of 10, then 250 to 900 in steps
					// of 50. Because the spacing changes at 100 and 200, the gap between the first
					// two entries is not the gap throughout.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "1 fc", 1),
						new SettingOption(2, "2 fc", 2),
						new SettingOption(3, "3 fc", 3),
						new SettingOption(4, "4 fc", 4),
						new SettingOption(5, "5 fc", 5),
						new SettingOption(6, "6 fc", 6),
						new SettingOption(7, "7 fc", 7),
						new SettingOption(8, "8 fc", 8),
						new SettingOption(9, "9 fc", 9),
						new SettingOption(10, "10 fc", 10),
						new SettingOption(11, "11 fc", 11),
						new SettingOption(12, "12 fc", 12),
						new SettingOption(13, "13 fc", 13),
						new SettingOption(14, "14 fc", 14),
						new SettingOption(15, "15 fc", 15),
						new SettingOption(16, "16 fc", 16),
						new SettingOption(17, "17 fc", 17),
						new SettingOption(18, "18 fc", 18),
						new SettingOption(19, "19 fc", 19),
						new SettingOption(20, "20 fc", 20),
						new SettingOption(21, "21 fc", 21),
						new SettingOption(22, "22 fc", 22),
						new SettingOption(23, "23 fc", 23),
						new SettingOption(24, "24 fc", 24),
						new SettingOption(25, "25 fc", 25),
						new SettingOption(26, "26 fc", 26),
						new SettingOption(27, "27 fc", 27),
						new SettingOption(28, "28 fc", 28),
						new SettingOption(29, "29 fc", 29),
						new SettingOption(30, "30 fc", 30),
						new SettingOption(31, "31 fc", 31),
						new SettingOption(32, "32 fc", 32),
						new SettingOption(33, "33 fc", 33),
						new SettingOption(34, "34 fc", 34),
						new SettingOption(35, "35 fc", 35),
						new SettingOption(36, "36 fc", 36),
						new SettingOption(37, "37 fc", 37),
						new SettingOption(38, "38 fc", 38),
						new SettingOption(39, "39 fc", 39),
						new SettingOption(40, "40 fc", 40),
						new SettingOption(41, "41 fc", 41),
						new SettingOption(42, "42 fc", 42),
						new SettingOption(43, "43 fc", 43),
						new SettingOption(44, "44 fc", 44),
						new SettingOption(45, "45 fc", 45),
						new SettingOption(46, "46 fc", 46),
						new SettingOption(47, "47 fc", 47),
						new SettingOption(48, "48 fc", 48),
						new SettingOption(49, "49 fc", 49),
						new SettingOption(50, "50 fc", 50),
						new SettingOption(51, "51 fc", 51),
						new SettingOption(52, "52 fc", 52),
						new SettingOption(53, "53 fc", 53),
						new SettingOption(54, "54 fc", 54),
						new SettingOption(55, "55 fc", 55),
						new SettingOption(56, "56 fc", 56),
						new SettingOption(57, "57 fc", 57),
						new SettingOption(58, "58 fc", 58),
						new SettingOption(59, "59 fc", 59),
						new SettingOption(60, "60 fc", 60),
						new SettingOption(61, "61 fc", 61),
						new SettingOption(62, "62 fc", 62),
						new SettingOption(63, "63 fc", 63),
						new SettingOption(64, "64 fc", 64),
						new SettingOption(65, "65 fc", 65),
						new SettingOption(66, "66 fc", 66),
						new SettingOption(67, "67 fc", 67),
						new SettingOption(68, "68 fc", 68),
						new SettingOption(69, "69 fc", 69),
						new SettingOption(70, "70 fc", 70),
						new SettingOption(71, "71 fc", 71),
						new SettingOption(72, "72 fc", 72),
						new SettingOption(73, "73 fc", 73),
						new SettingOption(74, "74 fc", 74),
						new SettingOption(75, "75 fc", 75),
						new SettingOption(76, "76 fc", 76),
						new SettingOption(77, "77 fc", 77),
						new SettingOption(78, "78 fc", 78),
						new SettingOption(79, "79 fc", 79),
						new SettingOption(80, "80 fc", 80),
						new SettingOption(81, "81 fc", 81),
						new SettingOption(82, "82 fc", 82),
						new SettingOption(83, "83 fc", 83),
						new SettingOption(84, "84 fc", 84),
						new SettingOption(85, "85 fc", 85),
						new SettingOption(86, "86 fc", 86),
						new SettingOption(87, "87 fc", 87),
						new SettingOption(88, "88 fc", 88),
						new SettingOption(89, "89 fc", 89),
						new SettingOption(90, "90 fc", 90),
						new SettingOption(91, "91 fc", 91),
						new SettingOption(92, "92 fc", 92),
						new SettingOption(93, "93 fc", 93),
						new SettingOption(94, "94 fc", 94),
						new SettingOption(95, "95 fc", 95),
						new SettingOption(96, "96 fc", 96),
						new SettingOption(97, "97 fc", 97),
						new SettingOption(98, "98 fc", 98),
						new SettingOption(99, "99 fc", 99),
						new SettingOption(100, "100 fc", 100),
						new SettingOption(110, "110 fc", 110),
						new SettingOption(120, "120 fc", 120),
						new SettingOption(130, "130 fc", 130),
						new SettingOption(140, "140 fc", 140),
						new SettingOption(150, "150 fc", 150),
						new SettingOption(160, "160 fc", 160),
						new SettingOption(170, "170 fc", 170),
						new SettingOption(180, "180 fc", 180),
						new SettingOption(190, "190 fc", 190),
						new SettingOption(200, "200 fc", 200),
						new SettingOption(250, "250 fc", 250),
						new SettingOption(300, "300 fc", 300),
						new SettingOption(350, "350 fc", 350),
						new SettingOption(400, "400 fc", 400),
						new SettingOption(450, "450 fc", 450),
						new SettingOption(500, "500 fc", 500),
						new SettingOption(550, "550 fc", 550),
						new SettingOption(600, "600 fc", 600),
						new SettingOption(650, "650 fc", 650),
						new SettingOption(700, "700 fc", 700),
						new SettingOption(750, "750 fc", 750),
						new SettingOption(800, "800 fc", 800),
						new SettingOption(850, "850 fc", 850),
						new SettingOption(900, "900 fc", 900),
					};

				//Default, 0.1-10.9 fc (fractional, high bit set), 11-900 fc
				case SettingEncoding.SetPointBright_Version2:
				case SettingEncoding.SetPointDim_Version2:
					// Per the section comment, fractional values have the high bit set: 32768 + n
					// is labelled n/10 fc, so 32769 is 0.1 fc and 32877 is 10.9 fc. From 11 fc
					// upward, whole numbers are stored directly, as in _Original. No entry here
					// has a third argument.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(32769, "0.1 fc"),
						new SettingOption(32770, "0.2 fc"),
						new SettingOption(32771, "0.3 fc"),
						new SettingOption(32772, "0.4 fc"),
						new SettingOption(32773, "0.5 fc"),
						new SettingOption(32774, "0.6 fc"),
						new SettingOption(32775, "0.7 fc"),
						new SettingOption(32776, "0.8 fc"),
						new SettingOption(32777, "0.9 fc"),
						new SettingOption(32778, "1.0 fc"),
						new SettingOption(32779, "1.1 fc"),
						new SettingOption(32780, "1.2 fc"),
						new SettingOption(32781, "1.3 fc"),
						new SettingOption(32782, "1.4 fc"),
						new SettingOption(32783, "1.5 fc"),
						new SettingOption(32784, "1.6 fc"),
						new SettingOption(32785, "1.7 fc"),
						new SettingOption(32786, "1.8 fc"),
						new SettingOption(32787, "1.9 fc"),
						new SettingOption(32788, "2.0 fc"),
						new SettingOption(32789, "2.1 fc"),
						new SettingOption(32790, "2.2 fc"),
						new SettingOption(32791, "2.3 fc"),
						new SettingOption(32792, "2.4 fc"),
						new SettingOption(32793, "2.5 fc"),
						new SettingOption(32794, "2.6 fc"),
						new SettingOption(32795, "2.7 fc"),
						new SettingOption(32796, "2.8 fc"),
						new SettingOption(32797, "2.9 fc"),
						new SettingOption(32798, "3.0 fc"),
						new SettingOption(32799, "3.1 fc"),
						new SettingOption(32800, "3.2 fc"),
						new SettingOption(32801, "3.3 fc"),
						new SettingOption(32802, "3.4 fc"),
						new SettingOption(32803, "3.5 fc"),
						new SettingOption(32804, "3.6 fc"),
						new SettingOption(32805, "3.7 fc"),
						new SettingOption(32806, "3.8 fc"),
						new SettingOption(32807, "3.9 fc"),
						new SettingOption(32808, "4.0 fc"),
						new SettingOption(32809, "4.1 fc"),
						new SettingOption(32810, "4.2 fc"),
						new SettingOption(32811, "4.3 fc"),
						new SettingOption(32812, "4.4 fc"),
						new SettingOption(32813, "4.5 fc"),
						new SettingOption(32814, "4.6 fc"),
						new SettingOption(32815, "4.7 fc"),
						new SettingOption(32816, "4.8 fc"),
						new SettingOption(32817, "4.9 fc"),
						new SettingOption(32818, "5.0 fc"),
						new SettingOption(32819, "5.1 fc"),
						new SettingOption(32820, "5.2 fc"),
						new SettingOption(32821, "5.3 fc"),
						new SettingOption(32822, "5.4 fc"),
						new SettingOption(32823, "5.5 fc"),
						new SettingOption(32824, "5.6 fc"),
						new SettingOption(32825, "5.7 fc"),
						new SettingOption(32826, "5.8 fc"),
						new SettingOption(32827, "5.9 fc"),
						new SettingOption(32828, "6.0 fc"),
						new SettingOption(32829, "6.1 fc"),
						new SettingOption(32830, "6.2 fc"),
						new SettingOption(32831, "6.3 fc"),
						new SettingOption(32832, "6.4 fc"),
						new SettingOption(32833, "6.5 fc"),
						new SettingOption(32834, "6.6 fc"),
						new SettingOption(32835, "6.7 fc"),
						new SettingOption(32836, "6.8 fc"),
						new SettingOption(32837, "6.9 fc"),
						new SettingOption(32838, "7.0 fc"),
						new SettingOption(32839, "7.1 fc"),
						new SettingOption(32840, "7.2 fc"),
						new SettingOption(32841, "7.3 fc"),
						new SettingOption(32842, "7.4 fc"),
						new SettingOption(32843, "7.5 fc"),
						new SettingOption(32844, "7.6 fc"),
						new SettingOption(32845, "7.7 fc"),
						new SettingOption(32846, "7.8 fc"),
						new SettingOption(32847, "7.9 fc"),
						new SettingOption(32848, "8.0 fc"),
						new SettingOption(32849, "8.1 fc"),
						new SettingOption(32850, "8.2 fc"),
						new SettingOption(32851, "8.3 fc"),
						new SettingOption(32852, "8.4 fc"),
						new SettingOption(32853, "8.5 fc"),
						new SettingOption(32854, "8.6 fc"),
						new SettingOption(32855, "8.7 fc"),
						new SettingOption(32856, "8.8 fc"),
						new SettingOption(32857, "8.9 fc"),
						new SettingOption(32858, "9.0 fc"),
						new SettingOption(32859, "9.1 fc"),
						new SettingOption(32860, "9.2 fc"),
						new SettingOption(32861, "9.3 fc"),
						new SettingOption(32862, "9.4 fc"),
						new SettingOption(32863, "9.5 fc"),
						new SettingOption(32864, "9.6 fc"),
						new SettingOption(32865, "9.7 fc"),
						new SettingOption(32866, "9.8 fc"),
						new SettingOption(32867, "9.9 fc"),
						new SettingOption(32868, "10.0 fc"),
						new SettingOption(32869, "10.1 fc"),
						new SettingOption(32870, "10.2 fc"),
						new SettingOption(32871, "10.3 fc"),
						new SettingOption(32872, "10.4 fc"),
						new SettingOption(32873, "10.5 fc"),
						new SettingOption(32874, "10.6 fc"),
						new SettingOption(32875, "10.7 fc"),
						new SettingOption(32876, "10.8 fc"),
						new SettingOption(32877, "10.9 fc"),
						new SettingOption(11, "11 fc"),
						new SettingOption(12, "12 fc"),
						new SettingOption(13, "13 fc"),
						new SettingOption(14, "14 fc"),
						new SettingOption(15, "15 fc"),
						new SettingOption(16, "16 fc"),
						new SettingOption(17, "17 fc"),
						new SettingOption(18, "18 fc"),
						new SettingOption(19, "19 fc"),
						new SettingOption(20, "20 fc"),
						new SettingOption(21, "21 fc"),
						new SettingOption(22, "22 fc"),
						new SettingOption(23, "23 fc"),
						new SettingOption(24, "24 fc"),
						new SettingOption(25, "25 fc"),
						new SettingOption(26, "26 fc"),
						new SettingOption(27, "27 fc"),
						new SettingOption(28, "28 fc"),
						new SettingOption(29, "29 fc"),
						new SettingOption(30, "30 fc"),
						new SettingOption(31, "31 fc"),
						new SettingOption(32, "32 fc"),
						new SettingOption(33, "33 fc"),
						new SettingOption(34, "34 fc"),
						new SettingOption(35, "35 fc"),
						new SettingOption(36, "36 fc"),
						new SettingOption(37, "37 fc"),
						new SettingOption(38, "38 fc"),
						new SettingOption(39, "39 fc"),
						new SettingOption(40, "40 fc"),
						new SettingOption(41, "41 fc"),
						new SettingOption(42, "42 fc"),
						new SettingOption(43, "43 fc"),
						new SettingOption(44, "44 fc"),
						new SettingOption(45, "45 fc"),
						new SettingOption(46, "46 fc"),
						new SettingOption(47, "47 fc"),
						new SettingOption(48, "48 fc"),
						new SettingOption(49, "49 fc"),
						new SettingOption(50, "50 fc"),
						new SettingOption(51, "51 fc"),
						new SettingOption(52, "52 fc"),
						new SettingOption(53, "53 fc"),
						new SettingOption(54, "54 fc"),
						new SettingOption(55, "55 fc"),
						new SettingOption(56, "56 fc"),
						new SettingOption(57, "57 fc"),
						new SettingOption(58, "58 fc"),
						new SettingOption(59, "59 fc"),
						new SettingOption(60, "60 fc"),
						new SettingOption(61, "61 fc"),
						new SettingOption(62, "62 fc"),
						new SettingOption(63, "63 fc"),
						new SettingOption(64, "64 fc"),
						new SettingOption(65, "65 fc"),
						new SettingOption(66, "66 fc"),
						new SettingOption(67, "67 fc"),
						new SettingOption(68, "68 fc"),
						new SettingOption(69, "69 fc"),
						new SettingOption(70, "70 fc"),
						new SettingOption(71, "71 fc"),
						new SettingOption(72, "72 fc"),
						new SettingOption(73, "73 fc"),
						new SettingOption(74, "74 fc"),
						new SettingOption(75, "75 fc"),
						new SettingOption(76, "76 fc"),
						new SettingOption(77, "77 fc"),
						new SettingOption(78, "78 fc"),
						new SettingOption(79, "79 fc"),
						new SettingOption(80, "80 fc"),
						new SettingOption(81, "81 fc"),
						new SettingOption(82, "82 fc"),
						new SettingOption(83, "83 fc"),
						new SettingOption(84, "84 fc"),
						new SettingOption(85, "85 fc"),
						new SettingOption(86, "86 fc"),
						new SettingOption(87, "87 fc"),
						new SettingOption(88, "88 fc"),
						new SettingOption(89, "89 fc"),
						new SettingOption(90, "90 fc"),
						new SettingOption(91, "91 fc"),
						new SettingOption(92, "92 fc"),
						new SettingOption(93, "93 fc"),
						new SettingOption(94, "94 fc"),
						new SettingOption(95, "95 fc"),
						new SettingOption(96, "96 fc"),
						new SettingOption(97, "97 fc"),
						new SettingOption(98, "98 fc"),
						new SettingOption(99, "99 fc"),
						new SettingOption(100, "100 fc"),
						new SettingOption(110, "110 fc"),
						new SettingOption(120, "120 fc"),
						new SettingOption(130, "130 fc"),
						new SettingOption(140, "140 fc"),
						new SettingOption(150, "150 fc"),
						new SettingOption(160, "160 fc"),
						new SettingOption(170, "170 fc"),
						new SettingOption(180, "180 fc"),
						new SettingOption(190, "190 fc"),
						new SettingOption(200, "200 fc"),
						new SettingOption(250, "250 fc"),
						new SettingOption(300, "300 fc"),
						new SettingOption(350, "350 fc"),
						new SettingOption(400, "400 fc"),
						new SettingOption(450, "450 fc"),
						new SettingOption(500, "500 fc"),
						new SettingOption(550, "550 fc"),
						new SettingOption(600, "600 fc"),
						new SettingOption(650, "650 fc"),
						new SettingOption(700, "700 fc"),
						new SettingOption(750, "750 fc"),
						new SettingOption(800, "800 fc"),
						new SettingOption(850, "850 fc"),
						new SettingOption(900, "900 fc"),
					};

				//0 - 10000 fc
				case SettingEncoding.PhotoScale0:
				case SettingEncoding.PhotoScale10:
					// Stored values equal the fc shown, in steps of 1 to 10, of 10 to 100, of 100
					// to 1000, then of 500 to 10000. There is no Default entry.
					return new[]
					{
						new SettingOption(0, "0 fc"),
						new SettingOption(1, "1 fc"),
						new SettingOption(2, "2 fc"),
						new SettingOption(3, "3 fc"),
						new SettingOption(4, "4 fc"),
						new SettingOption(5, "5 fc"),
						new SettingOption(6, "6 fc"),
						new SettingOption(7, "7 fc"),
						new SettingOption(8, "8 fc"),
						new SettingOption(9, "9 fc"),
						new SettingOption(10, "10 fc"),
						new SettingOption(20, "20 fc"),
						new SettingOption(30, "30 fc"),
						new SettingOption(40, "40 fc"),
						new SettingOption(50, "50 fc"),
						new SettingOption(60, "60 fc"),
						new SettingOption(70, "70 fc"),
						new SettingOption(80, "80 fc"),
						new SettingOption(90, "90 fc"),
						new SettingOption(100, "100 fc"),
						new SettingOption(200, "200 fc"),
						new SettingOption(300, "300 fc"),
						new SettingOption(400, "400 fc"),
						new SettingOption(500, "500 fc"),
						new SettingOption(600, "600 fc"),
						new SettingOption(700, "700 fc"),
						new SettingOption(800, "800 fc"),
						new SettingOption(900, "900 fc"),
						new SettingOption(1000, "1000 fc"),
						new SettingOption(1500, "1500 fc"),
						new SettingOption(2000, "2000 fc"),
						new SettingOption(2500, "2500 fc"),
						new SettingOption(3000, "3000 fc"),
						new SettingOption(3500, "3500 fc"),
						new SettingOption(4000, "4000 fc"),
						new SettingOption(4500, "4500 fc"),
						new SettingOption(5000, "5000 fc"),
						new SettingOption(5500, "5500 fc"),
						new SettingOption(6000, "6000 fc"),
						new SettingOption(6500, "6500 fc"),
						new SettingOption(7000, "7000 fc"),
						new SettingOption(7500, "7500 fc"),
						new SettingOption(8000, "8000 fc"),
						new SettingOption(8500, "8500 fc"),
						new SettingOption(9000, "9000 fc"),
						new SettingOption(9500, "9500 fc"),
						new SettingOption(10000, "10000 fc"),
					};

				//0.1s - 30s
				case SettingEncoding.FastRampRate:
					///@formatter:off
					return new[]
					{
						new SettingOption(1, "0.1 s", 1),
						new SettingOption(2, "0.2 s", 2),
						new SettingOption(3, "0.3 s", 3),
						new SettingOption(4, "0.4 s", 4),
						new SettingOption(5, "0.5 s", 5),
						new SettingOption(6, "0.6 s", 6),
						new SettingOption(7, "0.7 s", 7),
						new SettingOption(8, "0.8 s", 8),
						new SettingOption(9, "0.9 s", 9),
						new SettingOption(10, "1.0 s", 10),
						new SettingOption(11, "1.1 s", 11),
						new SettingOption(12, "1.2 s", 12),
						new SettingOption(13, "1.3 s", 13),
						new SettingOption(14, "1.4 s", 14),
						new SettingOption(15, "1.5 s", 15),
						new SettingOption(16, "1.6 s", 16),
						new SettingOption(17, "1.7 s", 17),
						new SettingOption(18, "1.8 s", 18),
						new SettingOption(19, "1.9 s", 19),
						new SettingOption(20, "2.0 s", 20),
						new SettingOption(21, "2.1 s", 21),
						new SettingOption(22, "2.2 s", 22),
						new SettingOption(23, "2.3 s", 23),
						new SettingOption(24, "2.4 s", 24),
						new SettingOption(25, "2.5 s", 25),
						new SettingOption(26, "2.6 s", 26),
						new SettingOption(27, "2.7 s", 27),
						new SettingOption(28, "2.8 s", 28),
						new SettingOption(29, "2.9 s", 29),
						new SettingOption(30, "3.0 s", 30),
						new SettingOption(31, "3.1 s", 31),
						new SettingOption(32, "3.2 s", 32),
						new SettingOption(33, "3.3 s", 33),
						new SettingOption(34, "3.4 s", 34),
						new SettingOption(35, "3.5 s", 35),
						new SettingOption(36, "3.6 s", 36),
						new SettingOption(37, "3.7 s", 37),
						new SettingOption(38, "3.8 s", 38),
						new SettingOption(39, "3.9 s", 39),
						new SettingOption(40, "4.0 s", 40),
						new SettingOption(41, "4.1 s", 41),
						new SettingOption(42, "4.2 s", 42),
						new SettingOption(43, "4.3 s", 43),
						new SettingOption(44, "4.4 s", 44),
						new SettingOption(45, "4.5 s", 45),
						new SettingOption(46, "4.6 s", 46),
						new SettingOption(47, "4.7 s", 47),
						new SettingOption(48, "4.8 s", 48),
						new SettingOption(49, "4.9 s", 49),
						new SettingOption(50, "5.0 s", 50),
						new SettingOption(51, "5.1 s", 51),
						new SettingOption(52, "5.2 s", 52),
						new SettingOption(53, "5.3 s", 53),
						new SettingOption(54, "5.4 s", 54),
						new SettingOption(55, "5.5 s", 55),
						new SettingOption(56, "5.6 s", 56),
						new SettingOption(57, "5.7 s", 57),
						new SettingOption(58, "5.8 s", 58),
						new SettingOption(59, "5.9 s", 59),
						new SettingOption(60, "6.0 s", 60),
						new SettingOption(61, "6.1 s", 61),
						new SettingOption(62, "6.2 s", 62),
						new SettingOption(63, "6.3 s", 63),
						new SettingOption(64, "6.4 s", 64),
						new SettingOption(65, "6.5 s", 65),
						new SettingOption(66, "6.6 s", 66),
						new SettingOption(67, "6.7 s", 67),
						new SettingOption(68, "6.8 s", 68),
						new SettingOption(69, "6.9 s", 69),
						new SettingOption(70, "7.0 s", 70),
						new SettingOption(71, "7.1 s", 71),
						new SettingOption(72, "7.2 s", 72),
						new SettingOption(73, "7.3 s", 73),
						new SettingOption(74, "7.4 s", 74),
						new SettingOption(75, "7.5 s", 75),
						new SettingOption(76, "7.6 s", 76),
						new SettingOption(77, "7.7 s", 77),
						new SettingOption(78, "7.8 s", 78),
						new SettingOption(79, "7.9 s", 79),
						new SettingOption(80, "8.0 s", 80),
						new SettingOption(81, "8.1 s", 81),
						new SettingOption(82, "8.2 s", 82),
						new SettingOption(83, "8.3 s", 83),
						new SettingOption(84, "8.4 s", 84),
						new SettingOption(85, "8.5 s", 85),
						new SettingOption(86, "8.6 s", 86),
						new SettingOption(87, "8.7 s", 87),
						new SettingOption(88, "8.8 s", 88),
						new SettingOption(89, "8.9 s", 89),
						new SettingOption(90, "9.0 s", 90),
						new SettingOption(91, "9.1 s", 91),
						new SettingOption(92, "9.2 s", 92),
						new SettingOption(93, "9.3 s", 93),
						new SettingOption(94, "9.4 s", 94),
						new SettingOption(95, "9.5 s", 95),
						new SettingOption(96, "9.6 s", 96),
						new SettingOption(97, "9.7 s", 97),
						new SettingOption(98, "9.8 s", 98),
						new SettingOption(99, "9.9 s", 99),
						new SettingOption(100, "10.0 s", 100),
						new SettingOption(101, "10.1 s", 101),
						new SettingOption(102, "10.2 s", 102),
						new SettingOption(103, "10.3 s", 103),
						new SettingOption(104, "10.4 s", 104),
						new SettingOption(105, "10.5 s", 105),
						new SettingOption(106, "10.6 s", 106),
						new SettingOption(107, "10.7 s", 107),
						new SettingOption(108, "10.8 s", 108),
						new SettingOption(109, "10.9 s", 109),
						new SettingOption(110, "11.0 s", 110),
						new SettingOption(111, "11.1 s", 111),
						new SettingOption(112, "11.2 s", 112),
						new SettingOption(113, "11.3 s", 113),
						new SettingOption(114, "11.4 s", 114),
						new SettingOption(115, "11.5 s", 115),
						new SettingOption(116, "11.6 s", 116),
						new SettingOption(117, "11.7 s", 117),
						new SettingOption(118, "11.8 s", 118),
						new SettingOption(119, "11.9 s", 119),
						new SettingOption(120, "12.0 s", 120),
						new SettingOption(121, "12.1 s", 121),
						new SettingOption(122, "12.2 s", 122),
						new SettingOption(123, "12.3 s", 123),
						new SettingOption(124, "12.4 s", 124),
						new SettingOption(125, "12.5 s", 125),
						new SettingOption(126, "12.6 s", 126),
						new SettingOption(127, "12.7 s", 127),
						new SettingOption(128, "12.8 s", 128),
						new SettingOption(129, "12.9 s", 129),
						new SettingOption(130, "13.0 s", 130),
						new SettingOption(131, "13.1 s", 131),
						new SettingOption(132, "13.2 s", 132),
						new SettingOption(133, "13.3 s", 133),
						new SettingOption(134, "13.4 s", 134),
						new SettingOption(135, "13.5 s", 135),
						new SettingOption(136, "13.6 s", 136),
						new SettingOption(137, "13.7 s", 137),
						new SettingOption(138, "13.8 s", 138),
						new SettingOption(139, "13.9 s", 139),
						new SettingOption(140, "14.0 s", 140),
						new SettingOption(141, "14.1 s", 141),
						new SettingOption(142, "14.2 s", 142),
						new SettingOption(143, "14.3 s", 143),
						new SettingOption(144, "14.4 s", 144),
						new SettingOption(145, "14.5 s", 145),
						new SettingOption(146, "14.6 s", 146),
						new SettingOption(147, "14.7 s", 147),
						new SettingOption(148, "14.8 s", 148),
						new SettingOption(149, "14.9 s", 149),
						new SettingOption(150, "15.0 s", 150),
						new SettingOption(151, "15.1 s", 151),
						new SettingOption(152, "15.2 s", 152),
						new SettingOption(153, "15.3 s", 153),
						new SettingOption(154, "15.4 s", 154),
						new SettingOption(155, "15.5 s", 155),
						new SettingOption(156, "15.6 s", 156),
						new SettingOption(157, "15.7 s", 157),
						new SettingOption(158, "15.8 s", 158),
						new SettingOption(159, "15.9 s", 159),
						new SettingOption(160, "16.0 s", 160),
						new SettingOption(161, "16.1 s", 161),
						new SettingOption(162, "16.2 s", 162),
						new SettingOption(163, "16.3 s", 163),
						new SettingOption(164, "16.4 s", 164),
						new SettingOption(165, "16.5 s", 165),
						new SettingOption(166, "16.6 s", 166),
						new SettingOption(167, "16.7 s", 167),
						new SettingOption(168, "16.8 s", 168),
						new SettingOption(169, "16.9 s", 169),
						new SettingOption(170, "17.0 s", 170),
						new SettingOption(171, "17.1 s", 171),
						new SettingOption(172, "17.2 s", 172),
						new SettingOption(173, "17.3 s", 173),
						new SettingOption(174, "17.4 s", 174),
						new SettingOption(175, "17.5 s", 175),
						new SettingOption(176, "17.6 s", 176),
						new SettingOption(177, "17.7 s", 177),
						new SettingOption(178, "17.8 s", 178),
						new SettingOption(179, "17.9 s", 179),
						new SettingOption(180, "18.0 s", 180),
						new SettingOption(181, "18.1 s", 181),
						new SettingOption(182, "18.2 s", 182),
						new SettingOption(183, "18.3 s", 183),
						new SettingOption(184, "18.4 s", 184),
						new SettingOption(185, "18.5 s", 185),
						new SettingOption(186, "18.6 s", 186),
						new SettingOption(187, "18.7 s", 187),
						new SettingOption(188, "18.8 s", 188),
						new SettingOption(189, "18.9 s", 189),
						new SettingOption(190, "19.0 s", 190),
						new SettingOption(191, "19.1 s", 191),
						new SettingOption(192, "19.2 s", 192),
						new SettingOption(193, "19.3 s", 193),
						new SettingOption(194, "19.4 s", 194),
						new SettingOption(195, "19.5 s", 195),
						new SettingOption(196, "19.6 s", 196),
						new SettingOption(197, "19.7 s", 197),
						new SettingOption(198, "19.8 s", 198),
						new SettingOption(199, "19.9 s", 199),
						new SettingOption(200, "20.0 s", 200),
						new SettingOption(201, "20.1 s", 201),
						new SettingOption(202, "20.2 s", 202),
						new SettingOption(203, "20.3 s", 203),
						new SettingOption(204, "20.4 s", 204),
						new SettingOption(205, "20.5 s", 205),
						new SettingOption(206, "20.6 s", 206),
						new SettingOption(207, "20.7 s", 207),
						new SettingOption(208, "20.8 s", 208),
						new SettingOption(209, "20.9 s", 209),
						new SettingOption(210, "21.0 s", 210),
						new SettingOption(211, "21.1 s", 211),
						new SettingOption(212, "21.2 s", 212),
						new SettingOption(213, "21.3 s", 213),
						new SettingOption(214, "21.4 s", 214),
						new SettingOption(215, "21.5 s", 215),
						new SettingOption(216, "21.6 s", 216),
						new SettingOption(217, "21.7 s", 217),
						new SettingOption(218, "21.8 s", 218),
						new SettingOption(219, "21.9 s", 219),
						new SettingOption(220, "22.0 s", 220),
						new SettingOption(221, "22.1 s", 221),
						new SettingOption(222, "22.2 s", 222),
						new SettingOption(223, "22.3 s", 223),
						new SettingOption(224, "22.4 s", 224),
						new SettingOption(225, "22.5 s", 225),
						new SettingOption(226, "22.6 s", 226),
						new SettingOption(227, "22.7 s", 227),
						new SettingOption(228, "22.8 s", 228),
						new SettingOption(229, "22.9 s", 229),
						new SettingOption(230, "23.0 s", 230),
						new SettingOption(231, "23.1 s", 231),
						new SettingOption(232, "23.2 s", 232),
						new SettingOption(233, "23.3 s", 233),
						new SettingOption(234, "23.4 s", 234),
						new SettingOption(235, "23.5 s", 235),
						new SettingOption(236, "23.6 s", 236),
						new SettingOption(237, "23.7 s", 237),
						new SettingOption(238, "23.8 s", 238),
						new SettingOption(239, "23.9 s", 239),
						new SettingOption(240, "24.0 s", 240),
						new SettingOption(241, "24.1 s", 241),
						new SettingOption(242, "24.2 s", 242),
						new SettingOption(243, "24.3 s", 243),
						new SettingOption(244, "24.4 s", 244),
						new SettingOption(245, "24.5 s", 245),
						new SettingOption(246, "24.6 s", 246),
						new SettingOption(247, "24.7 s", 247),
						new SettingOption(248, "24.8 s", 248),
						new SettingOption(249, "24.9 s", 249),
						new SettingOption(250, "25.0 s", 250),
						new SettingOption(251, "25.1 s", 251),
						new SettingOption(252, "25.2 s", 252),
						new SettingOption(253, "25.3 s", 253),
						new SettingOption(254, "25.4 s", 254),
						new SettingOption(255, "25.5 s", 255),
						new SettingOption(256, "25.6 s", 256),
						new SettingOption(257, "25.7 s", 257),
						new SettingOption(258, "25.8 s", 258),
						new SettingOption(259, "25.9 s", 259),
						new SettingOption(260, "26.0 s", 260),
						new SettingOption(261, "26.1 s", 261),
						new SettingOption(262, "26.2 s", 262),
						new SettingOption(263, "26.3 s", 263),
						new SettingOption(264, "26.4 s", 264),
						new SettingOption(265, "26.5 s", 265),
						new SettingOption(266, "26.6 s", 266),
						new SettingOption(267, "26.7 s", 267),
						new SettingOption(268, "26.8 s", 268),
						new SettingOption(269, "26.9 s", 269),
						new SettingOption(270, "27.0 s", 270),
						new SettingOption(271, "27.1 s", 271),
						new SettingOption(272, "27.2 s", 272),
						new SettingOption(273, "27.3 s", 273),
						new SettingOption(274, "27.4 s", 274),
						new SettingOption(275, "27.5 s", 275),
						new SettingOption(276, "27.6 s", 276),
						new SettingOption(277, "27.7 s", 277),
						new SettingOption(278, "27.8 s", 278),
						new SettingOption(279, "27.9 s", 279),
						new SettingOption(280, "28.0 s", 280),
						new SettingOption(281, "28.1 s", 281),
						new SettingOption(282, "28.2 s", 282),
						new SettingOption(283, "28.3 s", 283),
						new SettingOption(284, "28.4 s", 284),
						new SettingOption(285, "28.5 s", 285),
						new SettingOption(286, "28.6 s", 286),
						new SettingOption(287, "28.7 s", 287),
						new SettingOption(288, "28.8 s", 288),
						new SettingOption(289, "28.9 s", 289),
						new SettingOption(290, "29.0 s", 290),
						new SettingOption(291, "29.1 s", 291),
						new SettingOption(292, "29.2 s", 292),
						new SettingOption(293, "29.3 s", 293),
						new SettingOption(294, "29.4 s", 294),
						new SettingOption(295, "29.5 s", 295),
						new SettingOption(296, "29.6 s", 296),
						new SettingOption(297, "29.7 s", 297),
						new SettingOption(298, "29.8 s", 298),
						new SettingOption(299, "29.9 s", 299),
						new SettingOption(300, "30.0 s", 300),
					};
				///@formatter:on

				//Default, Standard, Enhanced, Maximum
				case SettingEncoding.ContrastLevel:
					// Only these four values, 0, 16, 20 and 30, are offered, stored as given.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(16, "Standard"),
						new SettingOption(20, "Enhanced"),
						new SettingOption(30, "Maximum"),
					};

				//Default, Normal, Commissioning Fast Response
				case SettingEncoding.OperatingMode:
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Normal"),
						new SettingOption(2, "Commissioning Fast Response"),
					};

				//Default, grayscale, RGBW, off
				case SettingEncoding.RubikFactoryTestMode:
					// Stored 1 to 9 select grayscale cells 1 to 9, 10 to 13 the red, green, blue
					// and white cells, 14 is Reserved and 15 is Off.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Grayscale cell 1"),
						new SettingOption(2, "Grayscale cell 2"),
						new SettingOption(3, "Grayscale cell 3"),
						new SettingOption(4, "Grayscale cell 4"),
						new SettingOption(5, "Grayscale cell 5"),
						new SettingOption(6, "Grayscale cell 6"),
						new SettingOption(7, "Grayscale cell 7"),
						new SettingOption(8, "Grayscale cell 8"),
						new SettingOption(9, "Grayscale cell 9"),
						new SettingOption(10, "Color cell red"),
						new SettingOption(11, "Color cell green"),
						new SettingOption(12, "Color cell blue"),
						new SettingOption(13, "Color cell white"),
						new SettingOption(14, "Reserved"),
						new SettingOption(15, "Off"),
					};

				//Default, Disabled, Various times
				case SettingEncoding.SceneExpirationBlink:
					// 1 is Disabled, then 2 to 8 run from 30 seconds to 10 minutes.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "30 Seconds"),
						new SettingOption(3, "1 Minute"),
						new SettingOption(4, "2 Minutes"),
						new SettingOption(5, "3 Minutes"),
						new SettingOption(6, "4 Minutes"),
						new SettingOption(7, "5 Minutes"),
						new SettingOption(8, "10 Minutes"),
					};

				//Default, Normal, Semi-Auto, Auto to Override On, Manual On to Full Auto, Manual to Override On, Manual to Override Normal
				case SettingEncoding.SpecialModes_nLightAir:
					// Matches SpecialModes_nLight except that 5, Predictive Off, is left out; the
					// remaining entries keep their nLight numbers instead of closing the gap.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Normal"),
						new SettingOption(2, "Semi-Auto", "Requires the occupant to manually turn the lights on, while having them turn off automatically by a sensor"),
						new SettingOption(3, "Auto to Override On", "Lights are turned on initially by occupant detection but then left in the Override On state"),
						new SettingOption(4, "Manual On to Full Auto", "Initially requires the occupant to manually turn on the lights, after which the sensor assumes full on/off control"),
						new SettingOption(6, "Manual to Override On", "Requires the occupant to manually turn on the lights which then stay in the Override On state"),
						new SettingOption(7, "Manual to Override Normal", "Enforces the timed override delay with the device in normal mode, after which the device will go off"),
					};

				//Default, Normal, Override OFF
				case SettingEncoding.SensorLed:
					// Subset of the Led/Override list, without 3 Override ON.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Normal"),
						new SettingOption(2, "Override OFF"),
					};

				//Default, No, Yes
				case SettingEncoding.MaintainDimOpenOfficeLocal:
				case SettingEncoding.MaintainDimOpenOfficeGlobal:
					// Default 0, No 1, Yes 2, shared by the local and global encodings.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "No"),
						new SettingOption(2, "Yes"),
					};

				//Default, Disabled, Multiple functions
				case SettingEncoding.SystemInputMode:
					// Twenty options stored 0 to 19; every one except Default carries a
					// description.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Disabled", "System input is disabled"),
						new SettingOption(2, "Wallpod - Maintained", "Lights turn on while input is maintained, turn off when input is released"),
						new SettingOption(3, "Wallpod - Momentary", "Each momentary input sendings a \"toggle lights\" command (same as pressing a combined on/off switch in nLight Air today)"),
						new SettingOption(4, "On", "Lights turn on when signal input is received"),
						new SettingOption(5, "Off", "Lights turn off when signal input is received"),
						new SettingOption(6, "On + Raise", "Lights immediately turn on when a signal is received, holding the input for >0.5 seconds dims the lights up for the duration of the hold"),
						new SettingOption(7, "Off + Lower", "Lights turn off when a signal is received for <0.5 seconds (push & release), holding the input for >0.5 seconds dims the lights down for the duration of the hold"),
						new SettingOption(8, "Raise - Maintained", "Lights dim up while the signal input is pressed"),
						new SettingOption(9, "Raise - Momentary", "Lights dim up 5% with each input"),
						new SettingOption(10, "Lower - Maintained", "Lights dim down while the signal input is pressed"),
						new SettingOption(11, "Lower - Momentary", "Lights dim down 5% with each input"),
						new SettingOption(12, "Loop Mode", "Same as the nLight wired nIO RLX. A press <0.5 seconds will toggle the state of the lights. Holding the contact >0.5 seconds will ramp the lights up to 100%, dwell for 1 second, then down to 1%, dwell for 1 second, repeat. The unit will remember the last direction (ramp up or ramp down) and continue in that direction for each press. The ramp rate shall also be programmable to any of the following (time is from 1% to 100% or vice versa):  -Slowest - 15 seconds  -Slow - 7.5 seconds  -Normal - 5 seconds (DEFAULT)  -Fast - 3.75 seconds  -Faster - 3 seconds"),
						new SettingOption(13, "Trigger Local Preset Scene", "Trigger preset scene immediately upon receiving signal"),
						new SettingOption(14, "Trigger Global Preset Scene", "Trigger preset scene immediately upon receiving signal"),
						new SettingOption(15, "Trigger Global Profile Scene - Maintained", "Start global profile scene when signal is received, stop global profile scene when signal goes away"),
						new SettingOption(16, "Trigger Global Profile Scene - Momentary", "Toggle global profile scene with each momentary command"),
						new SettingOption(17, "Start Global Profile Scene", "Start global profile scene when signal is received"),
						new SettingOption(18, "Stop Global Profile Scene", "Stop global profile scene when signal is received"),
						new SettingOption(19, "Analog 0-10V", "Use the 0-10V input to re-broadcast dimming level commands with an nLight Air group with 100 total dimming steps -   - Signal of 1V = 1%  - Signal of 5.5V = 50%  - Signal of 10V = 100%"),
					};

				//Default, Yes, No
				case SettingEncoding.InputEnabled:
					// Same Yes 1, No 2 layout as ButtonEnabled.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Yes"),
						new SettingOption(2, "No")
					};

				//Ignore, 0%, 20% to 100%
				case SettingEncoding.IdleScreenBrightness:
					// 0% is stored as 8 but listed second, ahead of 20% at 1. The
					// ActiveScreenBrightness list below is the same without that entry.
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(8, "0%"),
						new SettingOption(1, "20%"),
						new SettingOption(2, "30%"),
						new SettingOption(3, "50%"),
						new SettingOption(4, "60%"),
						new SettingOption(5, "70%"),
						new SettingOption(6, "90%"),
						new SettingOption(7, "100%"),
					};

				//Ignore, 20% to 100%
				case SettingEncoding.ActiveScreenBrightness:
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(1, "20%"),
						new SettingOption(2, "30%"),
						new SettingOption(3, "50%"),
						new SettingOption(4, "60%"),
						new SettingOption(5, "70%"),
						new SettingOption(6, "90%"),
						new SettingOption(7, "100%"),
					};

				//Ignore, nLight Logo, Custom Logo, Blank
				case SettingEncoding.ScreenSaverMode:
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(1, "nLight Logo"),
						new SettingOption(2, "Custom Logo"),
						new SettingOption(3, "Blank"),
					};

				//Bit-mapped definition of the order of screen priority
				//Scenes, WallPods, Presets, Ignore
				case SettingEncoding.GfxScreenOrder_Original:
					///@formatter:off
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(5184, "Scenes Only"),
						new SettingOption(16704, "WallPods Only"),
						new SettingOption(17424, "Presets Only"),
						new SettingOption(4672, "Scenes/Wallpods"),
						new SettingOption(5152, "Scenes/Presets"),
						new SettingOption(8512, "Wallpods/Scenes"),
						new SettingOption(16672, "Wallpods/Presets"),
						new SettingOption(16912, "Presets/Wallpods"),
						new SettingOption(9232, "Presets/Scenes"),
						new SettingOption(4656, "Scenes/Wallpods/Presets"),
						new SettingOption(4896, "Scenes/Presets/Wallpods"),
						new SettingOption(8496, "Wallpods/Scenes/Presets"),
						new SettingOption(12576, "Wallpods/Presets/Scenes"),
						new SettingOption(12816, "Presets/Wallpods/Scenes"),
						new SettingOption(8976, "Presets/Scenes/Wallpods"),
						new SettingOption(17472, "Disable All"),
					};
				///@formatter:on

				//Ignore, Scenes, WallPods, Disabled
				case SettingEncoding.GfxScreenOrder_NoPresets:
					// Without presets the list is a small index from 1 to 5 instead of the
					// bit-mapped values of the _Original table, so values do not carry over
					// between the two encodings.
					return new[]
					{
						new SettingOption(0, "Ignore"),
						new SettingOption(1, "Scenes Only"),
						new SettingOption(2, "WallPods Only"),
						new SettingOption(3, "Scenes/Wallpods"),
						new SettingOption(4, "Wallpods/Scenes"),
						new SettingOption(5, "Disable All"),
					};

				//Default, Fast, Slow
				case SettingEncoding.ProfileSlowRamp:
				case SettingEncoding.OccSlowRamp:
					// 1 is Fast and 2 is Slow, shared by the profile and occupancy ramp encodings.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Fast"),
						new SettingOption(2, "Slow")
					};

				//Default, Never Expires, Various Times
				case SettingEncoding.TimedOverrideDelay:
				case SettingEncoding.SceneExpirationTime:
					// Stored 1 to 14 run from 5 minutes to 12 hours, and 15 is Never.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "5 Minutes"),
						new SettingOption(2, "10 Minutes"),
						new SettingOption(3, "15 Minutes"),
						new SettingOption(4, "20 Minutes"),
						new SettingOption(5, "25 Minutes"),
						new SettingOption(6, "30 Minutes"),
						new SettingOption(7, "45 Minutes"),
						new SettingOption(8, "1 Hour"),
						new SettingOption(9, "1.5 Hours"),
						new SettingOption(10, "2 Hours"),
						new SettingOption(11, "3 Hours"),
						new SettingOption(12, "6 Hours"),
						new SettingOption(13, "9 Hours"),
						new SettingOption(14, "12 Hours"),
						new SettingOption(15, "Never"),
					};

				case SettingEncoding.AduraInputAction:
					// No Default or zero entry: values start at 1 Disabled. Momentary precedes
					// Maintained here, the reverse of the NioInput_Original order.
					return new[]
					{
						new SettingOption(1, "Disabled"),
						new SettingOption(2, "Scene mode - Momentary"),
						new SettingOption(3, "Scene mode - Maintained"),
						new SettingOption(4, "WallPod mode - Momentary"),
						new SettingOption(5, "WallPod mode - Maintained"),
						new SettingOption(6, "Broadcast Analaog Photocell"),
						new SettingOption(7, "Broadcast Analog Occupancy")
					};

				//Default or occupied high, occupied low
				case SettingEncoding.OccPolarity:
					// 0 Occupied High, 1 Occupied Low, with no Default entry.
					return new[]
					{
						new SettingOption(0, "Occupied High"),
						new SettingOption(1, "Occupied Low"),
					};

				//Default, Enabled, Disabled
				case SettingEncoding.InterBridgeGlobalOccupancyBcast:
				case SettingEncoding.InterBridgeGlobalPhotocellBcast:
					// Enabled 1 and Disabled 2, the reverse of the Disabled 1, Enabled 2 lists
					// above.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "Enabled"),
						new SettingOption(2, "Disabled")
					};

				//Default, 120 VAC, 277 VAC
				case SettingEncoding.LineVoltage:
					// Default 0, then 120 VAC and 277 VAC as 1 and 2; the wider voltage list is
					// under LineVoltageExt.
					return new[]
					{
						new SettingOption(0, "Default"),
						new SettingOption(1, "120 VAC"),
						new SettingOption(2, "277 VAC")
					};

			}

			// Reached for any Encoding without a case. It returns a new empty array each time,
			// which the Options getter caches as an empty collection unless the Color fallback
			// applies.
			return new SettingOption[] {};
		} ///@formatter:on

		#endregion Field Options
	}
}
