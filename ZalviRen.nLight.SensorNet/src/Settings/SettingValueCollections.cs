using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.nLight.SensorNet.Settings {
	/// <summary>
	/// Wraps a <see cref="Dictionary{K,V}"/> where SettingFieldWithPole is the Key and RawSettingValue is the value
	/// </summary>
	public class SettingValueDictionary : Dictionary<SettingFieldWithPole, RawSettingValue> {
		public SettingValueDictionary() : base() { }

		public SettingValueDictionary(IDictionary<SettingFieldWithPole, RawSettingValue> dictionary) : base(dictionary) { }

		/// <summary>
		/// Gets/Sets an encoding+pole pair
		/// </summary>
		/// <param name="encoding"></param>
		/// <param name="poleNumber"></param>
		/// <returns></returns>
		public RawSettingValue this[SettingEncoding encoding, int poleNumber] {
			// Like the base indexer, this throws KeyNotFoundException when the encoding and pole
			// pair is absent. Use GetValueOrDefault for optional values.
			get {
				return base[new SettingFieldWithPole(encoding, poleNumber)];
			}
			set {
				base[new SettingFieldWithPole(encoding, poleNumber)] = value;
			}
		}

		/// <summary>
		/// Gets a value or a default
		/// </summary>
		/// <param name="encoding"></param>
		/// <param name="poleNumber"></param>
		/// <param name="default"></param>
		/// <returns></returns>
		public RawSettingValue GetValueOrDefault(SettingEncoding encoding, int poleNumber, int @default) {
			// Return the default of the pole isn't set
			if (!ContainsKey(encoding, poleNumber)) return new RawSettingValue(@default);

			// Return the value
			return this[encoding, poleNumber];
		}

		/// <summary>
		/// Infers the original Encoding used for a poleNumber (ie: channel number) from the SettingType
		/// </summary>
		/// <param name="type"></param>
		/// <param name="poleNumber"></param>
		/// <returns></returns>
		public SettingFieldWithPole FindFieldWithPole(SettingType type, int poleNumber) {
			// Enumerate the settings until we find the field/pole pair
			foreach (var item in this) {
				// A linear scan, matched on Type rather than Encoding. If several encodings share
				// a Type on one pole, whichever the dictionary enumerates first is returned.
				if (item.Key.Type == type && item.Key.PoleNumber == poleNumber) return item.Key;
			}

			// Null means no field of that type exists for the pole.
			return null;
		}

		public bool ContainsKey(SettingEncoding encoding, int poleNumber) {
			return this.ContainsKey(new SettingFieldWithPole(encoding, poleNumber));
		}

		public void Add(SettingValue value) {
			// Dictionary.Add throws on a duplicate encoding and pole pair; it does not overwrite.
			base.Add(value.FieldWithPole, value.RawSettingValue);
		}

		/// <summary>
		/// Also throws on a duplicate key; only the indexer overwrites.
		/// </summary>
		public void Add(SettingFieldWithPole field, int value) {
			base.Add(field, new RawSettingValue(value));
		}
	}

	/// <summary>
	/// Represents a hashable key built from a setting encoding, pole number and value
	/// </summary>
	public sealed class SettingValueHashableKey : SimpleSettingValue, IEquatable<SettingValueHashableKey> {
		/// <summary>
		/// Constructs a hashable key
		/// </summary>
		/// <param name="encoding"></param>
		/// <param name="poleNumber"></param>
		/// <param name="value"></param>
		public SettingValueHashableKey(SettingEncoding encoding, int poleNumber, int value) : base(encoding, poleNumber, value) { }

		/// <summary>
		/// Gets the unique "settable" hash code of this object
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode() {
			// Encoding, pole and integer value all feed the hash, matching exactly the fields
			// Equals compares. Equal keys therefore always hash equal.
			var codes = new object[] { this.Encoding, this.PoleNumber, this.GetValueInt32() };
			return ZalviRen.Utils.ObjectHelper.CombinedHashCodes(codes);
		}

		/// <summary>
		/// Extends the base class with typesafe enforcement
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj) {
			// Any other type, including other SettingValue subclasses, casts to null and compares
			// unequal.
			return this.Equals(obj as SettingValueHashableKey);
		}

		/// <summary>
		/// Implements equality checking
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public bool Equals(SettingValueHashableKey other) {
			// The value compared is GetValueInt32, not the raw bytes.
			return other != null &&
				this.Encoding == other.Encoding &&
				this.PoleNumber == other.PoleNumber &&
				this.GetValueInt32() == other.GetValueInt32();
		}
	}

	/// <summary>
	/// Represents a collection of two <see cref="Settings.SettingValue"/> objects.
	/// Useful for comparing or base-lining. Compare <see cref="Second"/> against <see cref="First"/>
	/// 
	/// For example, if Second != First then this constitutes a new changeset.
	/// 
	/// If both First and Second are null, they are treated as identical from a changeset perspective
	/// (e.g. requesting a value that the device doesn't support on the other side).
	/// </summary>
	public class SettingValuePairing {
		/// <summary>
		/// Constructs a pairing from the given settings
		/// </summary>
		/// <param name="first"></param>
		/// <param name="second"></param>
		public SettingValuePairing(SettingValue first, SettingValue second) {
			// Either side may be null. FieldWithPole falls back to Second when First is null, and
			// fails only if both are null.
			this.First = first;
			this.Second = second;
		}

		/// <summary>
		/// Gets/sets the first value for this setting/pole pair, typically used as the baseline.
		/// </summary>
		public SettingValue First { get; set; }

		/// <summary>
		/// Gets/sets the second value for this setting/pole pair, typically used as the reading.
		/// </summary>
		public SettingValue Second { get; set; }

		/// <summary>
		/// Gets the setting and pole that this pairing represents
		/// </summary>
		public SettingFieldWithPole FieldWithPole { get { return (First ?? Second).FieldWithPole; } }

		/// <summary>
		/// Gets a value indicating that one, and only one, of <see cref="First"/> or <see cref="Second"/> is null.
		/// 
		/// If both are null, then this method returns false.
		/// </summary>
		public bool OneValueIsMissing { get { return (First == null) != (Second == null); } }

		/// <summary>
		/// Gets a value indicating that <see cref="First"/> value is different from <see cref="Second"/> value.
		/// </summary>
		public bool ValuesAreDifferent { get { return OneValueIsMissing || (First != null && First.CompareTo(Second) != 0); } }

		/// <summary>
		/// Gets a value indicating that <see cref="First"/> value is the same as <see cref="Second"/> value.
		/// If they are both null, then this method returns true to indicate that null is the same as null.
		/// </summary>
		public bool ValuesAreSame { get { return !ValuesAreDifferent; } }

		/// <summary>
		/// A missing side prints as "No value". The formatted line needs at least one side present,
		/// because it reads FieldWithPole.
		/// </summary>
		public override string ToString() {
			return string.Format("{0}: {1} :: {2}",
				FieldWithPole,
				First == null ? "No value" : First.GetValueString(),
				Second == null ? "No value" : Second.GetValueString()
			);
		}
	}
}
