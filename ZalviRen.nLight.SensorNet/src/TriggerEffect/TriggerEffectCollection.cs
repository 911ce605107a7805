/*
 * Keeps trigger/effect associations in a list while enforcing a byte budget given at construction.
 * Each entry counts its payload plus one length byte, matching the serialized table. The public
 * operations add or remove whole entries, replace the entries that share a trigger, or merge and
 * strip effects by type, and new entries go through the capacity-checked Add. Membership tests
 * rely on the associations' IEquatable implementation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
	public class TriggerEffectCollection : List<TriggerEffectAssociation>
	{
		private int capacity;

		public TriggerEffectCollection(int triggerEffectAssociationCapacity)
		{
			capacity = triggerEffectAssociationCapacity;
		}

		/// <summary>
		/// This hides List.Add, so the capacity check applies only when called through a
		/// TriggerEffectCollection reference. With capacity 64 and one stored entry of length 10 (a
		/// total of 11), adding a length-20 entry gives 31 &lt; 64 and succeeds.
		/// </summary>
		public new bool Add(TriggerEffectAssociation triggerEffectAssociation)
		{
			if (TotalByteCount() + triggerEffectAssociation.Length < capacity)
			{
				base.Add(triggerEffectAssociation);
				return true;
			}
			return false;
		}

		public int TotalByteCount()
		{
			var length = 0;
			foreach (TriggerEffectAssociation association in this)
			{
				// The extra byte per entry accounts for the length prefix that
				// TriggerEffectTable.FromValues writes.
				length += association.Length + 1;
			}
			return length;
		}

		/// <summary>
		/// Adds any entries in the supplied collection that this collection doesn't already contain
		/// </summary>
		public void AddAssociationEntries(IEnumerable<TriggerEffectAssociation> collection)
		{
			foreach (TriggerEffectAssociation association in collection)
			{
				// A capacity failure throws after the earlier entries in the loop have already
				// been added.
				if (!Contains(association) && !Add(association))
				{
					throw new ArgumentException("Bytes exceed TriggerEffectCollection capacity");
				}
			}
		}

		/// <summary>
		/// Removes any entries in the supplied collection that this collection contains
		/// </summary>
		public void RemoveAssociationEntries(IEnumerable<TriggerEffectAssociation> collection)
		{
			foreach (TriggerEffectAssociation association in collection)
			{
				if (Contains(association))
				{
					Remove(association);
				}
			}
		}

		public List<Effect> RemoveTriggerIfPresent(TriggerEffectAssociation association)
		{
			// Matching is by trigger only, so every entry with the same trigger is removed and its
			// effects are gathered in list order.
			List<TriggerEffectAssociation> matches = FindAll(a => a.TriggerMatches(association));
			RemoveAll(a => matches.Contains(a));

			List<Effect> allEffects = new List<Effect>();
			foreach (var match in matches)
			{
				allEffects.AddRange(match.Effects.GetValues());
			}
			return allEffects;
		}

		public void AddOrReplaceTrigger(TriggerEffectAssociation association)
		{
			// The removed effects are discarded; if Add then fails, the old entry is already gone.
			RemoveTriggerIfPresent(association);
			if (!Add(association))
			{
				throw new ArgumentException("Bytes exceed TriggerEffectCollection capacity");
			}
		}

		public void AddOrReplaceTriggerByType(TriggerEffectAssociation association, EffectType type, string deviceId = null)
		{
			List<Effect> allEffects = association.Effects.GetValues();
			// Every effect in the incoming association must be of the given type.
			if (allEffects.Exists(e => e.Type != type))
			{
				throw new ArgumentException("Association may only contain effects of provided type", deviceId);
			}

			// Effects of other types from the replaced entries are kept after the new ones, so
			// only effects of the given type are overwritten.
			allEffects.AddRange(RemoveTriggerIfPresent(association).FindAll(e => e.Type != type));
			if (!Add(association.ReplaceEffects(allEffects)))
			{
				throw new ArgumentException("Bytes exceed TriggerEffectCollection capacity", deviceId);
			}
		}

		public void ClearEffectType(EffectType type)
		{
			List<TriggerEffectAssociation> associationsToRemove = new List<TriggerEffectAssociation>();
			// Looping over a snapshot lets the loop remove and re-add entries; a rebuilt entry
			// goes to the end of the list and is not visited again.
			foreach (TriggerEffectAssociation association in this.ToList())
			{
				List<Effect> allEffects = association.Effects.GetValues();
				if (allEffects.Exists(e => e.Type == type))
				{
					Remove(association);

					allEffects = allEffects.FindAll(e => e.Type != type);
					// An entry left with no effects is dropped rather than re-added.
					if (allEffects.Count > 0)
					{
						Add(association.ReplaceEffects(allEffects));
					}
				}
			}

			foreach (TriggerEffectAssociation association in associationsToRemove)
			{
				Remove(association);
			}
		}
	}
}
