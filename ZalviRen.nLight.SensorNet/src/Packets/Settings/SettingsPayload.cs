/*
 * Wraps a settings payload whose first two bytes are a scheme and a mask, which together select a
 * SettingFormatKey. That key's bindings, per namespace, say where each setting sits in the
 * remaining bytes. GetValues decodes those bindings into setting values, grouped and
 * post-processed per pole. The values overload of FromValues encodes them back into a buffer sized
 * by the format key. The bytes after the header can also be viewed as effects, either one per
 * nonzero byte or one bulk effect carrying the whole string, and the effects overload of
 * FromValues rebuilds a payload from either form. Only the standard and master settings namespaces
 * are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.nLight.SensorNet.Settings;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.Settings
{
    public class SettingsPayload : ImmutableBinaryChunk
    {
        /// <summary>
        /// Set only through Namespace, whose setter rejects any namespace other than standard or
        /// master settings.
        /// </summary>
        private DataFieldNamespace _namespace;

        /// <summary>
        /// Public byte array input is passed on with the untrusted-input flag set; FromValues for
        /// setting values uses the protected overload with that flag cleared.
        /// </summary>
        public SettingsPayload(DataFieldNamespace @namespace, byte[] payloadBytes)
            : this(@namespace, payloadBytes, true)
        {}

        /// <summary>
        /// The segment is frozen into a chunk first, then wrapped from offset 0 with the default
        /// count.
        /// </summary>
        public SettingsPayload(DataFieldNamespace @namespace, ArraySegment<byte> payloadSegment)
            : this(@namespace, Freeze(payloadSegment, -1), 0)
        {}

        public SettingsPayload(DataFieldNamespace @namespace, ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count, false)
        {
            // Goes through the validating setter, so a wrong namespace makes construction throw
            // ArgumentException.
            Namespace = @namespace;
        }

        protected SettingsPayload(DataFieldNamespace @namespace, byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            Namespace = @namespace;
        }

        /// <summary>
        /// Gets the first two bytes of this payload as a scheeme/mask pair.
        /// </summary>
        public int SchemeMaskPair
        {
            get
            {
                // A payload without a full header reads as 0. Otherwise the scheme is the high
                // byte, e.g. scheme 0x12 and mask 0x34 give 0x1234.
                if (Length < 2)
                {
                    return 0x0000;
                }
                return (this[0] << 8) | this[1];
            }
        }

        public DataFieldNamespace Namespace
        {
            get { return _namespace; }
            private set
            {
                if (value != DataFieldNamespace.StandardSettings && 
                    value != DataFieldNamespace.MasterSettings)
                {
                    throw new ArgumentException("Invalid namespace", "value");
                }
                _namespace = value;
            }
        }

        public List<SettingValue> GetNonCmdValues()
        {
            return GetValues().Where(s => !s.IsCommand).ToList();
        }

        /// <summary>
        /// True only when the format key is supported and one of its bindings for this payload's
        /// namespace has the given setting type.
        /// </summary>
        public bool IsValidPotentialType(SettingType setting)
        {
            if (!SettingFormatKey.IsSupported)
            {
                return false;
            }

            var bindings = SettingFormatKey.GetPotentialSettingBindings(Namespace);
            if (bindings.Count == 0)
            {
                return false;
            }

            return bindings.Exists(s => s.Type == setting);
        }

        public SettingFormatKey SettingFormatKey
        {
            get
            {
                // A short payload falls back to the key for scheme 0 and mask 0 instead of reading
                // past the end.
                if (Length < 2)
                {
                    return SettingHelper.GetSettingFormatKey(0, 0);
                }
                byte scheme = this[0];
                byte mask = this[1];
                return SettingHelper.GetSettingFormatKey(scheme, mask);
            }
        }

        /// <summary>
        /// Decodes every binding of the format key for this namespace. An empty list comes back
        /// when the header is missing, the key is unsupported or it has no bindings.
        /// </summary>
        public List<SettingValue> GetValues()
        {
            var settings = new List<SettingValue>();
            if (Length < 2) {
             return settings;   
            }

            SettingFormatKey sfmt = SettingFormatKey;
            if (!sfmt.IsSupported)
            {
                return settings;
            }

            List<SettingBindingWithPole> poleBindings = sfmt.GetPotentialSettingBindings(Namespace);
            if (poleBindings.Count == 0)
            {
                return settings;
            }

            // Values are grouped by pole because the parsing transforms are applied one pole at a
            // time, and each call receives only that pole's list.
            var settingsByPole = new DefaultDictionary<int, List<SettingValue>>(() => new List<SettingValue>());

            foreach (var binding in poleBindings)
            {
                LazySettingValue valueRef;
                // Bindings rejected by TryReadFromBytes are left out rather than added as empty
                // values.
                if (TryReadFromBytes(binding, out valueRef))
                {
                    settingsByPole[valueRef.PoleNumber].Add(valueRef);
                }
            }

            foreach (var poleValues in settingsByPole.Values)
            {
                foreach (var transform in SettingHelper.ParsingTransforms)
                {
                    transform.Apply(poleValues, null);
                }
                // Groups are appended in the dictionary's enumeration order, after the transforms
                // have run on them.
                settings.AddRange(poleValues);
            }

            return settings;
        }

        public List<Effect> GetSceneEffects()
        {
            return GetEffects(false);
        }

        public List<Effect> GetProfileEffects()
        {
            return GetEffects(true);
        }

        /// <summary>
        /// Each nonzero byte after the header becomes a single-setting effect holding its payload
        /// offset and value, and zero bytes are skipped. E.g. bytes [scheme, mask, 0, 5] yield one
        /// effect with index 3 and value 5.
        /// </summary>
        private List<Effect> GetEffects(bool profile)
        {
            var payloadBytes = Segment.Skip(2).Take(Length - 2).ToArray();
            var effArr = new List<Effect>();
            for (int offset = 2; offset < Length; offset++)
            {
                // Offsets count from the payload start with the header included, so the first
                // setting byte has index 2, while payloadBytes is indexed from 0.
                int idx = offset - 2;
                var val = payloadBytes[idx];
                if (val == 0)
                {
                    continue;
                }

                var effConfList = new List<EffectConfigValue>();
                effConfList.Add(new EffectConfigValue(EffectConfiguration.SettingsStringIndex, offset));
                effConfList.Add(new EffectConfigValue(EffectConfiguration.SettingValue, val));
                effArr.Add(Effect.FromValues(profile ? EffectType.ApplyProfileSettingOrExitProfile : EffectType.ApplySceneSettingOrExitScene, effConfList));
            }

            var effBulkType = profile ? EffectType.ApplyAllProfileSettingsOrExitProfile : EffectType.ApplyAllSceneSettingsOrExitScene;
            var targetLength = Effect.GetLength(effBulkType);
            // When three times the number of single effects reaches the length of the bulk effect
            // type, they are replaced by one bulk effect. It carries the first targetLength bytes
            // of the payload, header included. E.g. with a bulk length of 30, ten nonzero bytes
            // switch to the bulk form.
            if (effArr.Count*3 >= targetLength)
            {
                var bytesArr = new byte[targetLength];
                Segment.ToArray().CopyTo(bytesArr, 0);

                effArr = new List<Effect>()
                    {
                        Effect.FromValues(effBulkType,
                                          new List<EffectConfigValue>()
                                              {
                                                  new EffectConfigValue(EffectConfiguration.SettingsString,
                                                                        bytesArr)
                                              })
                    };
            }


            return effArr;
        }

        /// <summary>
        /// The value is assigned in every case. For a binding with a default option, a value whose
        /// bit array exceeds 32 bits or whose integer value is 0 is accepted only when
        /// BitArrayLength exceeds 32, so a zero value of at most 32 bits is treated as absent. Any
        /// other value is accepted.
        /// </summary>
        private bool TryReadFromBytes(SettingBindingWithPole binding, out LazySettingValue value)
        {
            value = binding.ReadFromBytes(Segment);

            if (binding.HasDefaultOption
                && (value.RawSettingValue.BitArrayValue.Length > 32
                    || value.RawSettingValue.GetValueAsInt() == 0))
            {
                return value.RawSettingValue.BitArrayLength > 32;
            }
            return true;
        }

        public static SettingsPayload FromValues(DataFieldNamespace @namespace, SettingFormatKey settingFormatKey,
                                                 IEnumerable<SettingValue> values)
        {
            // The buffer length comes from the format key for the chosen namespace. The header is
            // written first, and every setting byte not written by a binding stays 0.
            var bytes = new byte[@namespace == DataFieldNamespace.StandardSettings
                                     ? settingFormatKey.ExpectedSettingLength
                                     : settingFormatKey.ExpectedMasterSettingLength];
            bytes[0] = (byte)settingFormatKey.Scheme;
            bytes[1] = (byte)settingFormatKey.Mask;

            var bindings = settingFormatKey.GetPotentialSettingBindings(@namespace);
            var fields = bindings.ConvertAll(b => b.FieldWithPole);

            // Values are first transformed against the namespace's fields, then each is written by
            // the binding with the same field and pole.
            foreach (var val in SettingHelper.TransformValues(values, fields))
            {
                var currentVal = val;
                bindings.Find(f => f.FieldWithPole == currentVal.FieldWithPole).WriteToBytes(val.RawSettingValue, bytes);
                // fields have poles based on namespace
            }

            // Built through the protected constructor with the untrusted-input flag cleared,
            // unlike the effects overload, which uses the public constructor.
            return new SettingsPayload(@namespace, bytes, false);
        }

        public static SettingsPayload FromValues(DataFieldNamespace @namespace, SettingFormatKey settingFormatKey,
                                                 List<Effect> effects)
        {
            var targetLength = @namespace == DataFieldNamespace.StandardSettings
                                   ? settingFormatKey.ExpectedSettingLength
                                   : settingFormatKey.ExpectedMasterSettingLength;
            var bytes = new byte[targetLength];
            bytes[0] = (byte)settingFormatKey.Scheme;
            bytes[1] = (byte)settingFormatKey.Mask;

            // A bulk effect takes precedence, and any single-setting effects are then ignored.
            var bulkEffect = effects.Find(e => e.Type == EffectType.ApplyAllProfileSettingsOrExitProfile ||
                                               e.Type == EffectType.ApplyAllSceneSettingsOrExitScene);
            if (bulkEffect != null)
            {
                var bulkBytes = bulkEffect.GetConfig().Find(c => c.Type == EffectConfiguration.SettingsString).GetBytes();
                // validate scheme/mask match target device
                if (bytes[0] != bulkBytes[0] || bytes[1] != bulkBytes[1])
                {
                    throw new ArgumentException("Effects not valid for device - scheme/mask doesn't match.");
                }
                // Copies the full target length from the bulk string, overwriting the header with
                // the identical bytes just checked; the bulk string must be at least that long.
                Array.Copy(bulkBytes, 0, bytes, 0, bytes.Length);
            }
            else
            {
                // For each setting index, the first single-setting effect naming that index
                // supplies the byte. Its value is truncated to 8 bits, e.g. 0x105 is stored as
                // 0x05.
                for (int i = 2; i < targetLength; i++)
                {
                    // select matching effect
                    var effect =
                        effects.Find(e => (e.Type == EffectType.ApplySceneSettingOrExitScene ||
                                           e.Type == EffectType.ApplyProfileSettingOrExitProfile) &&
                                          e.GetConfig().Exists(
                                              c =>
                                              c.Type == EffectConfiguration.SettingsStringIndex &&
                                              c.GetValueInt32() == i));
                    if (effect != null)
                    {
                        bytes[i] =
                            (byte)
                            effect.GetConfig().Find(c => c.Type == EffectConfiguration.SettingValue).GetValueInt32();
                    }
                    else
                    {
                        bytes[i] = 0; // default to zero - not configurable
                    }
                }
            }
            return new SettingsPayload(@namespace, bytes);
        }

        /// <summary>
        /// Returns the field and pole of each value that GetValues decodes, so it shares the empty
        /// cases of GetValues.
        /// </summary>
        public List<SettingFieldWithPole> GetSupportedFields()
        {
            return GetSupportedFields(_ => true);
        }

        public List<SettingFieldWithPole> GetSupportedFields(Predicate<SettingFieldWithPole> predicate)
        {
            return GetValues().ConvertAll(val => val.FieldWithPole).FindAll(predicate);
        }

        /// <summary>
        /// Always looks in the standard settings bindings, whatever this payload's namespace, and
        /// reports whether TryReadFromBytes accepts the value.
        /// </summary>
        private bool HasRawValue(SettingType type)
        {
            var binding = SettingFormatKey.GetPotentialSettingBindings(DataFieldNamespace.StandardSettings).Find(
                b => b.Type == type);

            LazySettingValue val;
            return binding != null && TryReadFromBytes(binding, out val);
        }

        public bool HasNioInputValue
        {
            get { return HasRawValue(SettingType.NioInput); }
        }

        public bool HasButtonActionValue
        {
            get { return HasRawValue(SettingType.ButtonAction); }
        }

        public bool HasAduraInputActionValue
        {
            get
            {
                // Unlike HasRawValue, this looks up the binding among the master settings
                // bindings.
                var binding = SettingFormatKey.GetPotentialSettingBindings(DataFieldNamespace.MasterSettings).Find(
                    b => b.Type == SettingType.AduraInputAction);

                LazySettingValue val;
                return binding != null && TryReadFromBytes(binding, out val);
            }
        }
    }
}
