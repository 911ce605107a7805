/*
 * Describes a device settings format identified by an integer Type whose upper bits are the scheme
 * and whose low byte is the mask. The constructor fills a symbol table (Defines) with SCHEME,
 * MASK, SETTINGS_VERSION and one flag per extra symbol. That table is reduced against rule sets to
 * produce legacy capabilities, legacy status fields and potential setting bindings, and each
 * result is computed on first access and then cached. Pole counts and the master-setting check are
 * derived from the bindings. Equality and hashing depend only on scheme and mask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils;
using ZalviRen.Utils.Collections;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.nLight.SensorNet.Status;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Settings
{
    public class SettingFormatKey : IEquatable<SettingFormatKey>
    {
        /// <summary>
        /// Passes a null table, so the main constructor creates a fresh one.
        /// </summary>
        internal SettingFormatKey(int type, int settingsVersion, int standardPayloadLen, int masterPayloadLen, params string[] symbols)
            : this(type, settingsVersion, standardPayloadLen, masterPayloadLen, null, symbols)
        {
        }


        internal SettingFormatKey(int type, int settingsVersion, int standardPayloadLen, int masterPayloadLen, DefaultDictionary<string, int> defines, params string[] symbols)
        {
            // A supplied table is stored by reference, so the writes below also change the
            // caller's dictionary.
            Defines = defines ?? new DefaultDictionary<string, int>();
            Type = type;
            // Type must already be set here, because Scheme and Mask are computed from it.
            Defines["SCHEME"] = Scheme;
            Defines["MASK"] = Mask;
            Defines["SETTINGS_VERSION"] = settingsVersion;

            ExpectedSettingLength = standardPayloadLen;
            ExpectedMasterSettingLength = masterPayloadLen;

            foreach (var symbol in symbols)
            {
                // Each symbol is defined as 1. Because this runs after the fixed entries, a symbol
                // named SCHEME, MASK or SETTINGS_VERSION would overwrite that value.
                Defines[symbol] = 1;
            }
        }

        private DefaultDictionary<string, int> Defines { get; set; }

        public int Type { get; private set; }

        /// <summary>
        /// Type 0x0d01 gives Scheme 0x0d and Mask 0x01.
        /// </summary>
        public int Scheme { get { return Type >> 8; } }

        public int Mask { get { return Type & 0xFF; } }

        private List<SettingBindingWithPole> _settingFields;
        private List<LegacyStatusField> _legacyStatusFields;
        private CapabilityField[] _legacyCapabilities;
        private string _type;

        public CapabilityField[] LegacyCapabilities
        {
            get
            {
                // Built only once. An unsupported key starts from an empty list, but the type
                // checks below still run.
                if (_legacyCapabilities == null)
                {
                    var caps = IsSupported ?
                        CapabilityHelper.LegacyRules.Reduce(Defines) : new List<CapabilityField>();
                    // These three exact Type values gain a capability whatever the rule reduction
                    // returned.
                    switch (Type)
                    {
                        case 0x0d01: // Wall Pod
                            caps.Add(new CapabilityField(CapabilityType.IsGraphicWallPod));
                            break;
                        case 0x0d02: // Gateway2 self-contained
                            caps.Add(new CapabilityField(CapabilityType.IsGateway2Screen));
                            break;
                        case 0x0918: // Scene Selector SDX
                            caps.Add(new CapabilityField(CapabilityType.IsSceneSelectorSdx));
                            break;
                    }
                    _legacyCapabilities = caps.ToArray();
                }
                return _legacyCapabilities;
            }
        }

        private bool HasCapability(CapabilityType type)
        {
            // Linear search over the cached array, which is built on first use.
            return Array.Find(LegacyCapabilities, f => f.Type == type) != null;
        }

        [Obsolete("Use DeviceEntity.HasOccupancySensor")]
        public bool HasOccupancySensor
        {
            get { return HasCapability(CapabilityType.HasOccupancySensor); }
        }

        [Obsolete("Use DeviceEntity.HasPhotocell")]
        public bool HasPhotocell
        {
            get { return HasCapability(CapabilityType.HasPhotocell); }
        }

        [Obsolete("Use DeviceEntity.HasSleepMode")]
        public bool HasSleepMode
        {
            get { return HasCapability(CapabilityType.HasSleepMode); }
        }

        public bool SupportsRelayAndDimmer
        {
            get { return HasCapability(CapabilityType.SupportsRelayAndDimmer); }
        }

        public bool IsTERM
        {
            get
            {
                // Compares the whole Type, so this is scheme 0x19 with mask 0x01.
                return Type == 0x1901;
            }
        }

        public List<LegacyStatusField> LegacyStatusFields
        {
            get
            {
                if (_legacyStatusFields == null)
                {
                    // Cached on first access, and unsupported keys get an empty list without
                    // consulting the rules.
                    _legacyStatusFields = IsSupported ? StatusHelper.LegacyRules.Reduce(Defines) : new List<LegacyStatusField>();
                }
                return _legacyStatusFields;
            }
        }

        private List<SettingBindingWithPole> PotentialSettingBindings
        {
            get
            {
                if (_settingFields == null)
                {
                    // Unlike capabilities and status fields, this reduction is not gated by
                    // IsSupported.
                    _settingFields = SettingHelper.BindingRules.Reduce(Defines);
                }
                return _settingFields;
            }
        }

        public List<SettingBindingWithPole> GetPotentialSettingBindings(DataFieldNamespace ns)
        {
            // Returns a new filtered list on each call, so callers can modify it without touching
            // the cache.
            return PotentialSettingBindings.FindAll(s => s.Namespace == ns);
        }

        public bool IsEmpty
        {
            // Scheme and mask are both zero only when Type is 0.
            get { return Scheme == 0 && Mask == 0; }
        }

        public bool IsSupported
        {
            get { return !IsEmpty && SettingHelper.IsSupportedKey(Scheme, Mask); }
        }

        public int ExpectedPoleCount
        {
            get
            {
                int trackingIndex, broadcastIndex;
                GetPoleCounts(out trackingIndex, out broadcastIndex);
                // The overall pole count is whichever of the tracking and broadcast maxima is
                // larger.
                return Math.Max(trackingIndex, broadcastIndex);
            }
        }

        public int ExpectedTrackingPoleCount
        {
            get
            {
                int trackingIndex, broadcastIndex;
                GetPoleCounts(out trackingIndex, out broadcastIndex);
                return trackingIndex;
            }
        }

        public int ExpectedBroadcastPoleCount
        {
            get
            {
                int trackingIndex, broadcastIndex;
                GetPoleCounts(out trackingIndex, out broadcastIndex);
                return broadcastIndex;
            }
        }

        /// <summary>
        /// Scans the cached bindings on every call and keeps the highest pole number seen in each
        /// group.
        /// </summary>
        private void GetPoleCounts(out int maxTrackingIndex, out int maxBroadcastIndex)
        {
            maxTrackingIndex = 0;
            maxBroadcastIndex = 0;

            int idsPerBroadcast = 0;
            foreach (var field in PotentialSettingBindings)
            {
                if (field.Type == SettingType.SwitchTrackingChannels ||
                    field.Type == SettingType.OccupancyTrackingChannels ||
                    field.Type == SettingType.PhotocellTrackingChannels)
                {
                    maxTrackingIndex = Math.Max(maxTrackingIndex, field.PoleNumber);
                }
                else if (field.Type == SettingType.SwitchBroadcastChannel ||
                    field.Type == SettingType.OccupancyBroadcastChannel ||
                    field.Type == SettingType.PhotocellBroadcastChannel ||
                    field.Type == SettingType.WallPodVisible)
                {
                    maxBroadcastIndex = Math.Max(maxBroadcastIndex, field.PoleNumber);
                }
                else if (field.Type == SettingType.SetPointTensDigit)
                {
                    // The highest pole of the tens-digit setting is tracked separately and is used
                    // only to adjust the broadcast count.
                    idsPerBroadcast = Math.Max(idsPerBroadcast, field.PoleNumber);
                }
            }
            // If the highest tens-digit pole is exactly 1, the broadcast count becomes 1. For
            // example, broadcast bindings on poles 1 to 4 plus a tens-digit binding on pole 1 give
            // 1. If the tens-digit maximum is 0 or 2 and above, the broadcast maximum stands.
            maxBroadcastIndex = idsPerBroadcast == 1 ? 1 : maxBroadcastIndex;
        }

        /// <summary>
        /// Stored as passed to the constructor and not checked against the bindings.
        /// </summary>
        public int ExpectedSettingLength { get; private set; }
        public int ExpectedMasterSettingLength { get; private set; }

        public bool HasMasterSettings
        {
            // True if any binding, in any namespace, is a master setting.
            get { return PotentialSettingBindings.Exists(b => b.IsMasterSetting); }
        }

        #region Comparable
        public override bool Equals(object obj)
        {
            return Equals(obj as SettingFormatKey);
        }

        public bool Equals(SettingFormatKey other)
        {
            if ((object)other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Scheme and mask together reconstruct Type, so this is Type equality. Settings
            // version, payload lengths and symbols are not compared.
            return this.Scheme == other.Scheme && this.Mask == other.Mask;
        }

        public override int GetHashCode()
        {
            // Hashes the same two values Equals compares.
            return ObjectHelper.CombinedHashCodes(new object[] { Scheme, Mask });
        }

        public static bool operator ==(SettingFormatKey a, SettingFormatKey b)
        {
            // Two nulls are equal, and a null on only one side is unequal.
            return (object)a != null ? a.Equals(b) : (object)b == null;
        }

        public static bool operator !=(SettingFormatKey a, SettingFormatKey b)
        {
            return !(a == b);
        }

        #endregion Comparable

        public override string ToString()
        {
            if (_type == null)
            {
                // Cached after the first call. The X2 format pads each value to at least two
                // uppercase hex digits, so Type 0x0d01 prints as "0D01".
                _type = String.Format("{0:X2}{1:X2}", Scheme, Mask);
            }
            return _type;
        }
    }

}
