/*
 * Pairs a SettingField with a pole number so that one setting can be addressed separately on each
 * pole of a device. Every descriptive property reads through to the wrapped Field. Identity,
 * hashing and ordering use only the Encoding and PoleNumber pair. ToString appends the pole only
 * when it is non-zero.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.Utils;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public sealed class SettingFieldWithPole : IEquatable<SettingFieldWithPole>, IComparable<SettingFieldWithPole>
    {

        public SettingFieldWithPole(SettingField field, int poleNumber)
        {
            this.Field = field;
            this.PoleNumber = poleNumber;
        }

        /// <summary>
        /// Resolves the full field definition from the encoding through SettingHelper before the
        /// main constructor stores it.
        /// </summary>
        public SettingFieldWithPole(SettingEncoding encoding, int poleNumber) : this(SettingHelper.GetField(encoding), poleNumber)
        {
        }

        public SettingField Field { get; private set; }

        #region Encapsulated properties

        public SettingEncoding Encoding
        {
            get { return Field.Encoding; }
        }

        public SettingDataType DataType
        {
            get { return Field.DataType; }
        }

        public SettingType Type
        {
            get { return Field.Type; }
        }

        public string FieldName
        {
            get { return Field.FieldName; }
        }

        public SettingFieldFlags Flags
        {
            get { return Field.Flags; }
        }

        public string Split
        {
            get { return Field.Split; }
        }

        public DataFieldNamespace Namespace
        {
            get { return Field.Namespace; }
        }

        public ReadOnlyCollection<SettingOption> Options
        {
            get { return Field.Options; }
        }

        public String Description
        {
            get { return Field.Description; }
        }


        /// <summary>
        /// Gets a value indicating whether or not this setting field follows the standard settings conventions. 
        /// ie: Standard Setting, not Master Setting, not Global Setting, or Command.
        /// </summary>
        public bool IsStandardSetting
        {
            get { return Field.IsStandardSetting; }
        }

        public bool IsMasterSetting
        {
            get { return Field.IsMasterSetting; }
        }

        public bool IsGlobalSetting
        {
            get { return Field.IsGlobalSetting; }
        }

        public bool IsCommand
        {
            get { return Field.IsCommand; }
        }

        public bool HasDefaultOption
        {
            get { return Field.HasDefaultOption; }
        }

        public bool IsSceneEligible
        {
            get { return Field.IsSceneEligible; }
        }

        #endregion Encapsulated properties

        public int PoleNumber { get; private set; }

        #region Comparable
        public override bool Equals(object obj)
        {
            return Equals(obj as SettingFieldWithPole);
        }

        public bool Equals(SettingFieldWithPole other)
        {
            // Only encoding and pole are compared, so two wrappers around different Field objects
            // with the same encoding and pole are equal.
            return (object)other != null && this.Encoding == other.Encoding && this.PoleNumber == other.PoleNumber;
        }

        public override int GetHashCode()
        {
            // The hash is built from the same two values Equals compares, which keeps equal
            // instances in the same hash bucket.
            return ObjectHelper.CombinedHashCodes(new[] { (int)Encoding, PoleNumber });
        }

        public int CompareTo(SettingFieldWithPole other)
        {
            // Orders by encoding first and uses the pole only to break ties, so (encoding A, pole
            // 3) sorts before (encoding B, pole 1) whenever A is below B.
            int setting = this.Encoding.CompareTo(other.Encoding);
            return setting == 0 ? this.PoleNumber.CompareTo(other.PoleNumber) : setting;
        }

        public static bool operator ==(SettingFieldWithPole a, SettingFieldWithPole b)
        {
            // Covers the case where both sides are null, which then count as equal.
            if (ReferenceEquals(a, b)) return true;
            // If one is null, but not both, return false.
            if (ObjectHelper.EitherNull(a, b))
                return false;
            // CompareTo returns zero exactly when encoding and pole both match, so this agrees
            // with Equals.
            return a.CompareTo(b) == 0;
        }

        public static bool operator !=(SettingFieldWithPole a, SettingFieldWithPole b)
        {
            return !(a == b);
        }

        #endregion Comparable

        public override string ToString()
        {
            // Pole 0 prints as the bare field, and pole 2 prints as the field text followed by "
            // (Pole 2)".
            if (PoleNumber == 0)
            {
                return this.Field.ToString();
            }
            else
            {
                return string.Format("{0} (Pole {1})", this.Field, PoleNumber);
            }
        }
    }
}
