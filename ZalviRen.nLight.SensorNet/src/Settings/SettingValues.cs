using System;
using System.Collections;
using System.Collections.Generic;

using ZalviRen.nLight.SensorNet.Channels;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.Utils;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Settings {
	/// <summary>
	/// Represents a <see cref="SettingType">setting value</see> for a given <see cref="Settings.SettingField"/>
	/// </summary>
	/// <seealso cref="SettingType"/>
	public abstract class SettingValue : IComparable<SettingValue> {

		/// <summary>
		/// Returns the associated <see cref="Settings.SettingField"/> object that this value belongs to.
		/// </summary>
		public abstract SettingField Field { get; }

		/// <summary>
		/// Gets the <see cref="Settings.SettingField.Encoding"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public SettingEncoding Encoding { get { return Field.Encoding; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.DataType"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public SettingDataType DataType { get { return Field.DataType; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.Type"/> of the assoicated <see cref="Settings.SettingField"/> object
		/// </summary>
		public SettingType Type { get { return Field.Type; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.FieldName"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public string FieldName { get { return Field.FieldName; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.Flags"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public SettingFieldFlags Flags { get { return Field.Flags; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.Split"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public string Split { get { return Field.Split; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.Namespace"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public DataFieldNamespace Namespace { get { return Field.Namespace; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.Description"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public string Description { get { return Field.Description; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.IsStandardSetting"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public bool IsStandardSetting { get { return Field.IsStandardSetting; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.IsMasterSetting"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public bool IsMasterSetting { get { return Field.IsMasterSetting; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.IsGlobalSetting"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public bool IsGlobalSetting { get { return Field.IsGlobalSetting; } }
		/// <summary>
		/// Gets the <see cref="Settings.SettingField.IsCommand"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public bool IsCommand { get { return Field.IsCommand; } }

		/// <summary>
		/// Gets the <see cref="Settings.SettingField.HasDefaultOption"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public bool HasDefaultOption { get { return Field.HasDefaultOption; } }

		/// <summary>
		/// Gets the <see cref="Settings.SettingField.IsSceneEligible"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public bool IsSceneEligible { get { return Field.IsSceneEligible; } }

		/// <summary>
		/// Gets the <see cref="Settings.SettingField.IsChannelNumberSetting"/> of the associated <see cref="Settings.SettingField"/> object
		/// </summary>
		public bool IsChannelNumberSetting { get { return Field.IsChannelNumberSetting; } }

		/// <summary>
		/// Gets the hashset of encodings considered to be a part of the ADURA channel config.
		/// </summary>
		/// <returns></returns>
		public static HashSet<SettingEncoding> GetAduraEncodings() {
			// A new set is built on every call, so callers may modify the returned set.
			// IsAduraChannelSetting pays this allocation on each read.
			var aduraEncodings = new HashSet<SettingEncoding> {
				SettingEncoding.LocalGroup1,
				SettingEncoding.LocalGroup2,
				SettingEncoding.LocalGroup3,
				SettingEncoding.LocalGroup4,
				SettingEncoding.LocalGroup5,
				SettingEncoding.LocalGroup6,
				SettingEncoding.LocalGroup7,
				SettingEncoding.LocalGroup8,
				SettingEncoding.LocalGroup9,
				SettingEncoding.LocalGroup10
			};

			// Exactly the ten local group encodings; nothing else counts as ADURA channel config.
			return aduraEncodings;
		}

		/// <summary>
		/// Gets a value indicating whether the encoding of this setting is part of the ADURA channel config
		/// </summary>
		public bool IsAduraChannelSetting { get { return GetAduraEncodings().Contains(this.Encoding); } }

		/// <summary>
		/// Gets a value indicating whether this setting is hidden
		/// </summary>
		public bool IsHidden { get { return ((Flags & SettingFieldFlags.Hidden) > 0) || IsCommand || IsChannelNumberSetting || IsAduraChannelSetting || Type == SettingType.ColorTempGlobalTrackingChannels || Type == SettingType.ColorTempSwitchTrackingChannels || Type == SettingType.ColorNumberSwitchTrackingChannels || Type == SettingType.SpeedSwitchTrackingChannels || Type == SettingType.NioInput || Type == SettingType.ButtonAction || Type == SettingType.SwitchContactType || Type == SettingType.AduraInputAction; } }

		/// <summary>
		/// Gets or sets the Pole number of this setting
		/// </summary>
		public int PoleNumber { get; protected set; }

		/// <summary>
		/// Returns a <see cref="SettingFieldWithPole"/> object that uniquely identifies:
		///   - the underlying <see cref="SettingField"/> (via its <see cref="SettingField.Encoding"/>, and
		///   - the pole number (via <see cref="SettingEncoding.PoleNumber"/>)
		/// </summary>
		public SettingFieldWithPole FieldWithPole { get { return new SettingFieldWithPole(Encoding, PoleNumber); } }

		/// <summary>
		/// Returns a hashable object
		/// </summary>
		public SettingValueHashableKey HashableKey { get { return new SettingValueHashableKey(Encoding, PoleNumber, GetValueInt32()); } }

		/// <summary>
		/// Gets the underlying <see cref="Packets.RawSettingValue"/> object
		/// </summary>
		public virtual RawSettingValue RawSettingValue { get; set; }

		/// <summary>
		/// Returns an int representation the setting
		/// </summary>
		/// <returns></returns>
		public virtual int GetValueInt32() {
			// Reads the stored raw value; subclasses may map it differently.
			return RawSettingValue.GetValueAsInt();
		}

		public virtual BitArray GetValueBitMask() {
			return RawSettingValue.BitArrayValue;
		}

		/// <summary>
		/// Gets the value as a float normalized as needed by the encoding.
		/// For example, 35 degress celsius is passed as 350, so the value is divided by 10.
		/// </summary>
		/// <returns></returns>
		public float GetValueFloat() {
			// Only the two temperature encodings are scaled. Example: 350 becomes 35.0f. Every
			// other encoding returns the integer unchanged.
			switch (this.Encoding) {
			//Temp Sensor values are stored as 350 to represent 35.0, so we will do validation with this normalized.
			case SettingEncoding.TempSensorHigh:
			// Both temperature bounds share the same tenths-of-a-degree storage.
			case SettingEncoding.TempSensorLow:
				return this.GetValueInt32() / 10.0f;
			default:
				return this.GetValueInt32();
			}
		}

		/// <summary>
		/// Returns a text representation of the setting
		/// </summary>
		/// <returns></returns>
		public string GetValueString() {
			// Bitmask values are cut to the low 16 bits before formatting as channels.
			if (DataType == SettingDataType.BitMask) return ChannelHelper.ChannelsToString((ushort)GetValueInt32());

			// Default decoder for ADURA group bits
			if (DataType == SettingDataType.AduraGroup) return new AduraChannelFormat(GetValueInt32()).ToString();

			// Return the number as a string if the type is a normal user-entered number
			// Check if we should convert to text
			int value = GetValueInt32();
			// Options are matched by exact value; a null option means no listed option has this
			// value.
			var option = Field.Options.Find(o => o.Value == value);

			// Cool hack: for non-bitmask, non-bool values, the default case is that the GetValueString() returns the option value
			//            in say, space-delimited comma separated values. However, to accommodate WFE and the user GUI, this
			//            case-lookup thing is necessary for now.
			if ((DataType & SettingDataType.Signed) > 0) {
				// For signed types, a value that is in no option, or that hits a range option, is
				// formatted as a number rather than as option text.
				if (option == null || option.IsRangeValue) {
					// Normal range verification
					if ((DataType & SettingDataType.MultipleOfStep) > 0) {
						// Example: with Start 0, Stop 100 and Step 5, the value 35 formats and 37
						// is "Invalid value". Step must be non-zero, or the modulo throws.
						if (value < Field.Start || value > Field.Stop || value % Field.Step != 0)
							return "Invalid value";
					} else/* start, stop, include everything in between */if (option == null) {
						// Didn't find a range? Something is wrong
						return "Invalid value";
					}

					// The number is formatted with the field's range format string, not with an
					// option's text.
					return SettingHelper.FormatValue(value, Field.RangeFormatString);
				}
			}

			// Return the found option, unless the option is a proper range
			if (option == null) return "Invalid value";
			// Non-signed values must match an option exactly; there is no numeric fallback.
			return option.Text;
		}

		/// <summary>
		/// Returns the value as a boolean where "1" is true
		/// </summary>
		/// <returns></returns>
		public bool GetValueBool() {
			// Anything above zero is true, so negative values read as false.
			return GetValueInt32() > 0;
		}

		public override string ToString() {
			return FieldWithPole.ToString();
		}

		/// <summary>
		/// Compares this setting value to the specified setting value.
		/// </summary>
		/// <param name="other">Can be null, which is the same as calling: obj.CompareTo(null)</param>
		/// <returns>The difference in the associated <see cref="RawSettingValue"/> objects.</returns>
		public abstract int CompareTo(SettingValue other);
	}

	/// <summary>
	/// Represents a <see cref="SettingValue"/> whose <see cref="Field"/> value is provided at
	/// construction time.
	/// </summary>
	public abstract class SimpleSettingValueBase : SettingValue {

		private readonly SettingField _field;

		/// <summary>
		/// Creates a new instance of a <see cref="SimpleSettingValueBase"/> object.
		/// </summary>
		/// <param name="encoding">The <see cref="Field"/> for this setting value will be set with the corresponding encoding</param>
		/// <param name="poleNumber">The value of the <see cref="PoleNumber"/> property.</param>
		/// <param name="value"></param>
		protected SimpleSettingValueBase(SettingEncoding encoding, int poleNumber, RawSettingValue value) {
			// The field is resolved from the encoding once, at construction, and never changes
			// afterwards.
			this._field = SettingHelper.GetField(encoding);
			this.PoleNumber = poleNumber;

			RawSettingValue = value;
		}

		/// <summary>
		/// Creates a new instance of a <see cref="SimpleSettingValueBase"/> object.
		/// </summary>
		/// <param name="fieldWithPole">The <see cref="SettingFieldWithPole"/> that describes what type of setting this is.</param>
		/// <param name="value"></param>
		protected SimpleSettingValueBase(SettingFieldWithPole fieldWithPole, RawSettingValue value)
			: this(fieldWithPole.Encoding, fieldWithPole.PoleNumber, value) {
		}

		/// <summary>
		/// Gets the supplied value at construction time
		/// </summary>
		public override SettingField Field { get { return _field; } }
	}

	/// <summary>
	/// Represents a trivial, singular <see cref="SettingValue"/> (i.e not composed like <see cref="BitMaskSettingValue"/>)
	/// </summary>
	public class SimpleSettingValue : SimpleSettingValueBase {

		/// <summary>
		/// Creates a new instance of a <see cref="SimpleSettingValue"/> object.
		/// </summary>
		/// <param name="encoding">The <see cref="Field"/> for this setting value will be set with the corresponding encoding</param>
		/// <param name="poleNumber">The value of the <see cref="PoleNumber"/> property.</param>
		/// <param name="value">The <see cref="Packets.SettingValueLength"/> of value is encoded in the <see cref="SettingEncoding"/>.</param>
		public SimpleSettingValue(SettingEncoding encoding, int poleNumber, int value)
			: base(encoding, poleNumber, new RawSettingValue(value)) {
		}

		/// <summary>
		/// Creates a new instance of a <see cref="SimpleSettingValue"/> object.
		/// </summary>
		/// <param name="encoding">The <see cref="Field"/> for this setting value will be set with the corresponding encoding</param>
		/// <param name="poleNumber">The value of the <see cref="PoleNumber"/> property.</param>
		/// <param name="value">The <see cref="Packets.SettingValueLength"/> of value is encoded in the <see cref="SettingEncoding"/>.</param>
		public SimpleSettingValue(SettingEncoding encoding, int poleNumber, RawSettingValue value)
			: base(encoding, poleNumber, value) {
		}

		/// <summary>
		/// Creates a new instance of a <see cref="SimpleSettingValue"/> object.
		/// </summary>
		/// <param name="encoding">The <see cref="Field"/> for this setting value will be set with the corresponding encoding</param>
		/// <param name="poleNumber">The value of the <see cref="PoleNumber"/> property.</param>
		/// <param name="value">The bool  will be value be encoded as a 1 bit integer.</param>
		public SimpleSettingValue(SettingEncoding encoding, int poleNumber, bool value)
			: base(encoding, poleNumber, new RawSettingValue(value ? 1 : 0)) {
		}

		/// <summary>
		/// Creates a new instance of a <see cref="SimpleSettingValue"/> object.
		/// </summary>
		/// <param name="fieldWithPole">The <see cref="SettingFieldWithPole"/> that describes what type of setting this is.</param>
		/// <param name="value">The <see cref="Packets.SettingValueLength"/> of value is encoded in the <see cref="SettingEncoding"/>.</param>
		public SimpleSettingValue(SettingFieldWithPole fieldWithPole, int value)
			: this(fieldWithPole.Encoding, fieldWithPole.PoleNumber, value) {
		}

		/// <summary>
		/// Creates a new instance of a <see cref="SimpleSettingValue"/> object.
		/// </summary>
		/// <param name="fieldWithPole">The <see cref="SettingFieldWithPole"/> that describes what type of setting this is.</param>
		/// <param name="value">The <see cref="Packets.SettingValueLength"/> of value is encoded in the <see cref="SettingEncoding"/>.</param>
		public SimpleSettingValue(SettingFieldWithPole fieldWithPole, RawSettingValue value)
			: this(fieldWithPole.Encoding, fieldWithPole.PoleNumber, value) {
		}

		/// <summary>
		/// Gets the raw value as int
		/// </summary>
		/// <returns></returns>
		public override int GetValueInt32() {
			return RawSettingValue.GetValueAsInt();
		}

		/// <summary>
		/// Compares this setting value to the specified setting value.
		/// </summary>
		/// <param name="other">Can be null, which is the same as calling: obj.CompareTo(null)</param>
		/// <returns>The difference in the associated <see cref="RawSettingValue"/> objects.</returns>
		public override int CompareTo(SettingValue other) {
			// compare encoding first...
			int result = Encoding.CompareTo(other.Encoding);
			// Values of different encodings order by encoding alone. Raw values are compared only
			// within one encoding.
			if (result != 0) return result;

			// ...then compare fieldWithPole
			return RawSettingValue.CompareTo(other.RawSettingValue);
		}
	}

	/// <summary>
	/// Represents a setting value whose underlying native representation is a <see cref="BitMaskSettingValue"/>,
	/// but whose setting type is <see cref="SettingType.RedirectAction"/>.
	/// </summary>
	public class BitMaskSettingValue : SimpleSettingValueBase {

		/// <summary>
		/// Creates a new instance of a <see cref="SimpleSettingValue"/> object.
		/// </summary>
		/// <param name="encoding">The <see cref="Field"/> for this setting value will be set with the corresponding encoding</param>
		/// <param name="poleNumber">The value of the <see cref="PoleNumber"/> property.</param>
		/// <param name="value">The <see cref="Packets.SettingValueLength"/> of value is encoded in the <see cref="SettingEncoding"/>.</param>
		public BitMaskSettingValue(SettingEncoding encoding, int poleNumber, BitArray value)
			: base(encoding, poleNumber, new RawSettingValue(value)) {
		}

		/// <summary>
		/// Creates a new instance of a <see cref="SimpleSettingValue"/> object.
		/// </summary>
		/// <param name="fieldWithPole">The <see cref="SettingFieldWithPole"/> that describes what type of setting this is.</param>
		/// <param name="value">The <see cref="Packets.SettingValueLength"/> of value is encoded in the <see cref="SettingEncoding"/>.</param>
		public BitMaskSettingValue(SettingFieldWithPole fieldWithPole, BitArray value)
			: this(fieldWithPole.Encoding, fieldWithPole.PoleNumber, value) {
		}

		public override BitArray GetValueBitMask() {
			return RawSettingValue.BitArrayValue;
		}

		/// <summary>
		/// Compares this setting value to the specified setting value.
		/// </summary>
		/// <param name="other">Can be null, which is the same as calling: obj.CompareTo(null)</param>
		/// <returns>The difference in the associated <see cref="RawSettingValue"/> objects.</returns>
		public override int CompareTo(SettingValue other) {
			// compare encoding first...
			int result = Encoding.CompareTo(other.Encoding);
			// Same ordering as SimpleSettingValue, but the value part compares bit arrays rather
			// than integers.
			if (result != 0) return result;

			// ...then compare underlying bits
			return BitHelper.CompareBitArrays(GetValueBitMask(), other.GetValueBitMask());
		}
	}

	/// <summary>
	/// Represents a single <see cref="SettingValue"/> that is bit-aligned and does not typically
	/// start or end on byte boundaries. Consider using the more type-safe <see cref="SimpleSettingValue"/>
	/// and <see cref="BitMaskSettingValue"/> classes in preference to this class when it is known
	/// that the derived type is not <see cref="SettingType.RedirectAction"/> or a scalar value type.
	/// </summary>
	public class LazySettingValue : SettingValue {

		/// <summary>
		/// Creates a new instance of a <see cref="LazySettingValue"/> object.
		/// </summary>
		/// <param name="binding"></param>
		/// <param name="poleNumber"></param>
		/// <param name="bytes">Not null.</param>
		public LazySettingValue(SettingBinding binding, int poleNumber, ArraySegment<byte> bytes) {
			this.Binding = binding;
			this.PoleNumber = poleNumber;
			this.Bytes = bytes;
			// The raw value is read once here, unmapped. GetValueInt32 re-reads Bytes and maps 17,
			// 18 and 19, so RawSettingValue and GetValueInt32 can disagree for those two
			// encodings.
			this.RawSettingValue = binding.BitLength <= 32 ? new RawSettingValue(binding.ReadInt32(bytes)) : new RawSettingValue(binding.ReadBitArray(bytes));
		}

		public SettingBinding Binding { get; private set; }

		protected ArraySegment<byte> Bytes { get; set; }

		public override SettingField Field {
			get { return Binding.Field; }
		}

		public override RawSettingValue RawSettingValue { get; set; }

		public override int GetValueInt32() {
			// Fields wider than 32 bits exist only as bit arrays; read them through
			// GetValueBitMask.
			if (Binding.BitLength > 32) throw new InvalidCastException("Value is too big to be represented as an integer");

			// Read the underlying value as an int
			var value = Binding.ReadInt32(Bytes);
			// Only these two delay encodings receive the value remapping below.
			if (this.Encoding == SettingEncoding.TimeDelay_nLight || this.Encoding == SettingEncoding.IdleTimeUntilDim_nLight) {
				/*
				
				 Starting in 12.4, the following values are also possible
				17 (1s)
				18 (3s)
				19 (1m)
				
				 These fall outside of the defined range in <see cref="Settings.SettingField.Start"/>/Settings.SettingField.Stop"/> with spacing of <see cref="Settings.SettingField.Step"/>
				
				 However, it's reasonable to convert these value for the user so that they can see what is configured on the device.
				
				 Max Idle Threshold string:
				  19 - 1 Minute
				  18 - 3 Seconds
				  17 - 1 Second
				
				*/
				switch (value) {
				// Stored 19 is reported as 8.
				case 19:
					return 8;
				// Stored 18 is reported as 2.
				case 18:
					return 2;
				// Stored 17 is reported as 1.
				case 17:
					return 1;
				default:
					return value;
				}
			} else {
				return value;
			}
		}

		/// <summary>
		/// Re-read from Bytes on each call rather than taken from RawSettingValue.
		/// </summary>
		public override BitArray GetValueBitMask() {
			return Binding.ReadBitArray(Bytes);
		}

		/// <summary>
		/// Compares this setting value to the specified setting value.
		/// </summary>
		/// <param name="other">Can be null, which is the same as calling: obj.CompareTo(null)</param>
		/// <returns>The difference in the associated <see cref="RawSettingValue"/> objects.</returns>
		public override int CompareTo(SettingValue other) {
			// compare encoding first...
			int result = this.Encoding.CompareTo(other.Encoding);
			if (result != 0) return result;

			// ...then compare underlying bits
			if (Binding.BitLength <= 32) return GetValueInt32().CompareTo(other.GetValueInt32());
			else return BitHelper.CompareBitArrays(GetValueBitMask(), other.GetValueBitMask());
		}
	}
}
