/*
 * Keeps an editable in-memory view of a trigger effect table. Device-triggered associations are
 * keyed by source device, control index and output pole, and identity-triggered ones by identity
 * and output pole. FromPayload fills both dictionaries from a table, the add, replace and remove
 * methods edit them, and ToPayload writes the live entries back out in an order based on their
 * content. Removing an association leaves its key mapped to null, so every reader skips null
 * values. Effect edits build a new association with a new effects payload and store it under the
 * same key.
 */
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using ZalviRen.nLight.SensorNet.TriggerEffect;
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.Redbox.Application
{
    public class TriggerEffectsOverlay
    {
        /// <summary>
        /// Shared by every instance. It caps how many entries FromPayload reads and sizes both
        /// collections ToPayload builds, so changing it affects reading and writing at once.
        /// </summary>
        public static int DefaultCapacity = 512;

        /// <summary>
        /// A value is null once RemoveDeviceAssociation has run for its key. The key stays, and
        /// GetDeviceAssociation then returns null just as for a key never added.
        /// </summary>
        private Dictionary<Tuple<DeviceId, int, int>, DeviceTriggerEffectAssociation> deviceAssociations = new Dictionary<Tuple<DeviceId, int, int>, DeviceTriggerEffectAssociation>();
        /// <summary>
        /// Same null-placeholder rule as deviceAssociations, applied by RemoveIdentityAssociation.
        /// </summary>
        private Dictionary<Tuple<short, int>, IdentityTriggerEffectAssociation> identityAssociations = new Dictionary<Tuple<short, int>, IdentityTriggerEffectAssociation>();

        /// <summary>
        /// Effect types listed here may appear several times in one association as long as their
        /// bytes differ. Every other type is kept once, and a new effect of that type replaces the
        /// old one.
        /// </summary>
        private static readonly List<EffectType> AllowedMultipleEffectTypes = new List<EffectType>()
        {
            EffectType.GenericSoundLoop,
            EffectType.PlayTrackWhenOccupied
        };

        public List<DeviceTriggerEffectAssociation> GetAllDeviceAssociations()
        {
            List<DeviceTriggerEffectAssociation> associations = new List<DeviceTriggerEffectAssociation>();
            foreach (KeyValuePair<Tuple<DeviceId, int, int>, DeviceTriggerEffectAssociation> entry in deviceAssociations)
            {
                // Skips keys left mapped to null by RemoveDeviceAssociation.
                if (entry.Value != null)
                {
                    associations.Add(entry.Value);
                }
            }
            return associations;
        }

        public List<IdentityTriggerEffectAssociation> GetAllIdentityAssociations()
        {
            List<IdentityTriggerEffectAssociation> associations = new List<IdentityTriggerEffectAssociation>();
            foreach (KeyValuePair<Tuple<short, int>, IdentityTriggerEffectAssociation> entry in identityAssociations)
            {
                // Skips keys left mapped to null by RemoveIdentityAssociation.
                if (entry.Value != null)
                {
                    associations.Add(entry.Value);
                }
            }
            return associations;
        }

        /// <summary>
        /// Returns null both when the key was never added and when it was removed, so callers
        /// cannot tell the two apart. Key matching relies on DeviceId's own equality through
        /// Tuple's structural comparison.
        /// </summary>
        public DeviceTriggerEffectAssociation GetDeviceAssociation(DeviceId identity, int controlIndex, int poleIndex)
        {
            Tuple<DeviceId, int, int> key = DeviceKeyFromValues(identity, controlIndex, poleIndex);
            if (deviceAssociations.ContainsKey(key))
            {
                return deviceAssociations[key];
            }
            return null;
        }

        public IdentityTriggerEffectAssociation GetIdentityAssociation(short identity, int poleIndex)
        {
            Tuple<short, int> key = IdentityKeyFromValues(identity, poleIndex);
            if (identityAssociations.ContainsKey(key))
            {
                return identityAssociations[key];
            }
            return null;
        }

        /// <summary>
        /// Treats an effects payload with no bytes as an empty list instead of asking it for
        /// values. Callers edit the returned list and then wrap it in a new payload.
        /// </summary>
        private List<Effect> TryGetAssociationEffects(TriggerEffectAssociation association)
        {
            if (association.Effects.GetBytes().Length == 0)
            {
                return new List<Effect>();
            }
            return association.Effects.GetValues();
        }

        private Tuple<DeviceId, int, int> DeviceKeyFromValues(DeviceId deviceId, int controlIndex, int outputPoleIndex)
        {
            return new Tuple<DeviceId, int, int>(deviceId, controlIndex, outputPoleIndex);
        }

        private Tuple<short, int> IdentityKeyFromValues(short identity, int poleIndex)
        {
            return new Tuple<short, int>(identity, poleIndex);
        }

        public static TriggerEffectsOverlay FromPayload(TriggerEffectTable payload)
        {
            TriggerEffectsOverlay overlay = new TriggerEffectsOverlay();

            // Reads at most DefaultCapacity entries. An entry whose key repeats an earlier one
            // replaces it, so the last one wins.
            foreach (var item in payload.GetValues(DefaultCapacity))
            {
                overlay.AddOrReplaceAssociation(item);
            }

            return overlay;
        }

        /// <summary>
        /// Builds the table in two passes. First it gathers live associations with at least one
        /// effect into a capacity-limited collection. Then it re-adds them sorted by the text
        /// BitHelper.BytesToHex gives for each entry's bytes, so the same set of associations
        /// yields the same table whatever order the dictionaries were filled in.
        /// </summary>
        public TriggerEffectTable ToPayload()
        {
            TriggerEffectCollection collection = new TriggerEffectCollection(DefaultCapacity);

            bool addSucceeded = true;

            foreach (var deviceAssociation in deviceAssociations)
            {
                DeviceTriggerEffectAssociation association = deviceAssociation.Value;
                // Associations whose effects were all removed stay in the dictionary but are left
                // out here, so an empty association never reaches the table.
                if (association != null && TryGetAssociationEffects(association).Count > 0)
                {
                    // The &= keeps false once any Add fails, while the loops still try the
                    // remaining entries. The overflow is reported only after both loops finish.
                    addSucceeded &= collection.Add(association);
                }
            }

            foreach (var identityAssociation in identityAssociations)
            {
                IdentityTriggerEffectAssociation association = identityAssociation.Value;
                if (association != null && TryGetAssociationEffects(association).Count > 0)
                {
                    addSucceeded &= collection.Add(association);
                }
            }

            if (!addSucceeded)
            {
                throw new OverflowException("Exceeded capacity of trigger effects payload");
            }

            TriggerEffectCollection orderedCollection = new TriggerEffectCollection(DefaultCapacity);
            orderedCollection.AddAssociationEntries(collection.OrderBy(a => BitHelper.BytesToHex(a.GetBytes())));

            return TriggerEffectTable.FromValues(orderedCollection);
        }

        /// <summary>
        /// Removes every effect whose bytes equal the given effect's, not just the first match.
        /// Returns false when the association is absent or nothing matched, leaving the overlay
        /// untouched.
        /// </summary>
        public bool RemoveDeviceEffect(DeviceId identity, int controlIndex, int poleIndex, Effect effect)
        {
            DeviceTriggerEffectAssociation association = GetDeviceAssociation(identity, controlIndex, poleIndex);
            if (association == null)
            {
                return false;
            }
            var effects = TryGetAssociationEffects(association);
            var effectToRemoveBytes = effect.GetBytes();
            int effectsRemoved = effects.RemoveAll(e => e.GetBytes().SequenceEqual(effectToRemoveBytes));
            if (effectsRemoved == 0)
            {
                return false;
            }

            // The association is rebuilt even when no effects remain. ToPayload then leaves it
            // out, but GetDeviceAssociation still returns it.
            OverwriteDeviceEffectsPayload(identity, controlIndex, poleIndex, EffectsPayload.FromValues(effects));
            return true;
        }

        public bool RemoveIdentityEffect(short identity, int poleIndex, Effect effect)
        {
            IdentityTriggerEffectAssociation association = GetIdentityAssociation(identity, poleIndex);
            if(association == null)
            {
                return false;
            }
            var effects = TryGetAssociationEffects(association);
            var effectToRemoveBytes = effect.GetBytes();
            int effectsRemoved = effects.RemoveAll(e => e.GetBytes().SequenceEqual(effectToRemoveBytes));
            if (effectsRemoved == 0)
            {
                return false;
            }

            // As in RemoveDeviceEffect, an association left with no effects is kept here and only
            // dropped from ToPayload's output.
            OverwriteIdentityEffectsPayload(identity, poleIndex, EffectsPayload.FromValues(effects));
            return true;
        }

        public void AddOrReplaceDeviceEffect(DeviceId identity, int controlIndex, int poleIndex, Effect effect)
        {
            DeviceTriggerEffectAssociation association = GetDeviceAssociation(identity, controlIndex, poleIndex);
            // A missing or removed key gets a fresh association holding only this effect.
            // AddOrReplaceAssociation then overwrites a null placeholder or adds the key.
            if (association == null)
            {
                association = DeviceTriggerEffectAssociation.FromValues(
                    identity,
                    controlIndex,
                    poleIndex,
                    EffectsPayload.FromValues(new List<Effect> { effect })
                );
                AddOrReplaceAssociation(association);
            }
            else
            {
                // For an existing association, the effect is merged by the type rules in
                // GetEffectsPayloadByAddingOrReplacingEffect and the association is rebuilt under
                // the same key.
                var effects = TryGetAssociationEffects(association);
                EffectsPayload effectsPayload = GetEffectsPayloadByAddingOrReplacingEffect(effects, effect);
                OverwriteDeviceEffectsPayload(identity, controlIndex, poleIndex, effectsPayload);
            }
        }

        public void AddOrReplaceIdentityEffect(short identity, int poleIndex, Effect effect)
        {
            IdentityTriggerEffectAssociation association = GetIdentityAssociation(identity, poleIndex);
            if (association == null)
            {
                association = IdentityTriggerEffectAssociation.FromValues(
                    identity,
                    poleIndex,
                    EffectsPayload.FromValues(new List<Effect> { effect })
                );
                AddOrReplaceAssociation(association);
            }
            else
            {
                var effects = TryGetAssociationEffects(association);
                EffectsPayload effectsPayload = GetEffectsPayloadByAddingOrReplacingEffect(effects, effect);
                OverwriteIdentityEffectsPayload(identity, poleIndex, effectsPayload);
            }
        }

        /// <summary>
        /// Merges one effect into the list and returns a new payload sorted by effect type.
        /// Example: with effects of types A and B, adding a new B effect whose type is not in
        /// AllowedMultipleEffectTypes replaces the old B at its index, giving A and then the new B.
        /// </summary>
        private EffectsPayload GetEffectsPayloadByAddingOrReplacingEffect(List<Effect> effects, Effect effect)
        {
            if (AllowedMultipleEffectTypes.Contains(effect.Type))
            {
                var effectBytes = effect.GetBytes();
                // Only an exact byte match of the same type counts as a duplicate. With one
                // GenericSoundLoop already present, a second GenericSoundLoop with different bytes
                // is appended, while one with identical bytes leaves the list unchanged.
                if (!effects.Where(e => e.Type == effect.Type).ToList().Exists(
                    e => e.GetBytes().SequenceEqual(effectBytes))
                    )
                {
                    effects.Add(effect);
                }
            }
            else
            {
                // Only the first effect of this type is replaced; any later effects of the same
                // type remain.
                int index = effects.FindIndex(e => e.Type == effect.Type);
                if (index == -1)
                {
                    effects.Add(effect);
                }
                else
                {
                    effects[index] = effect;
                }
            }

            // OrderBy is stable, so several effects of one allowed-multiple type keep their
            // relative order after sorting.
            return EffectsPayload.FromValues(effects.OrderBy(e => e.Type).ToList());
        }

        /// <summary>
        /// Writes only when the key already exists, so it never adds a key. Callers reach it only
        /// after finding a non-null association for the same key.
        /// </summary>
        private void OverwriteDeviceEffectsPayload(DeviceId identity, int controlIndex, int poleIndex, EffectsPayload effectsPayload)
        {
            Tuple<DeviceId, int, int> key = DeviceKeyFromValues(identity, controlIndex, poleIndex);
            if (deviceAssociations.ContainsKey(key))
            {
                deviceAssociations[key] = DeviceTriggerEffectAssociation.FromValues(
                    identity,
                    controlIndex,
                    poleIndex,
                    effectsPayload
                );
            }
        }

        private void OverwriteIdentityEffectsPayload(short identity, int poleIndex, EffectsPayload effectsPayload)
        {
            Tuple<short, int> key = IdentityKeyFromValues(identity, poleIndex);
            if (identityAssociations.ContainsKey(key))
            {
                identityAssociations[key] = IdentityTriggerEffectAssociation.FromValues(
                    identity,
                    poleIndex,
                    effectsPayload
                );
            }
        }

        /// <summary>
        /// Marks the association removed by mapping its key to null instead of deleting the key.
        /// Returns true even when the key was already null.
        /// </summary>
        public bool RemoveDeviceAssociation(DeviceId identity, int controlIndex, int poleIndex)
        {
            Tuple<DeviceId, int, int> key = DeviceKeyFromValues(identity, controlIndex, poleIndex);
            if (deviceAssociations.ContainsKey(key))
            {
                deviceAssociations[key] = null;
                return true;
            }
            return false;
        }

        public bool RemoveIdentityAssociation(short identity, int poleIndex)
        {
            Tuple<short, int> key = IdentityKeyFromValues(identity, poleIndex);
            if (identityAssociations.ContainsKey(key))
            {
                identityAssociations[key] = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses the dictionary by the association's Type and casts to match; an association of
        /// any other Type is ignored. An existing key, including one mapped to null, is overwritten
        /// instead of added again, which avoids the ArgumentException that Dictionary.Add throws
        /// for a duplicate key.
        /// </summary>
        public void AddOrReplaceAssociation(TriggerEffectAssociation association)
        {
            if (association.Type == TriggerType.Device)
            {
                DeviceTriggerEffectAssociation deviceAssociation = (DeviceTriggerEffectAssociation)association;

                var deviceKey = DeviceKeyFromValues(deviceAssociation.Source, deviceAssociation.TriggerControlIndex, deviceAssociation.OutputPoleIndex);

                if (deviceAssociations.ContainsKey(deviceKey))
                {
                    deviceAssociations[deviceKey] = deviceAssociation;
                }
                else
                {
                    deviceAssociations.Add(DeviceKeyFromValues(deviceAssociation.Source, deviceAssociation.TriggerControlIndex, deviceAssociation.OutputPoleIndex), deviceAssociation);
                }
            }
            else if (association.Type == TriggerType.Identity)
            {
                IdentityTriggerEffectAssociation identityAssociation = (IdentityTriggerEffectAssociation)association;

                var identityKey = IdentityKeyFromValues(identityAssociation.TriggerIdentity, identityAssociation.OutputPoleIndex);

                if (identityAssociations.ContainsKey(identityKey))
                {
                    identityAssociations[identityKey] = identityAssociation;
                }
                else
                {
                    identityAssociations.Add(IdentityKeyFromValues(identityAssociation.TriggerIdentity, identityAssociation.OutputPoleIndex), identityAssociation);
                }
            }
        }
    }
}
