/*
 * Extends the framework's KeyedCollection so that a delegate passed at construction picks each
 * item's key, and adds search and sort helpers. Sort copies the items out and sorts the copy. It
 * then clears the collection and re-adds every item, so the key lookup is rebuilt in the new
 * order.
 */
using System;
using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    public class KeyedCollection<TKey, TItem> : System.Collections.ObjectModel.KeyedCollection<TKey, TItem>
    {
        public KeyedCollection(Func<TItem, TKey> keyGetter)
        {
            KeyGetter = keyGetter;
        }

        public Func<TItem, TKey> KeyGetter { get; set; }

        protected override TKey GetKeyForItem(TItem item)
        {
            return KeyGetter(item);
        }

        public TItem Find(Predicate<TItem> predicate)
        {
            return CollectionHelper.Find(this, predicate);
        }

        public List<TItem> FindAll(Predicate<TItem> predicate)
        {
            return CollectionHelper.FindAll(this, predicate);
        }

        public void Sort(Comparison<TItem> comparison)
        {
            TItem[] sortedItems = CollectionHelper.ToArray(this);
            Array.Sort(sortedItems, comparison);
            // ClearItems empties both the item list and the key lookup, so each Add below
            // registers its key again. Array.Sort is not stable, so items that compare equal may
            // change places.
            ClearItems();
            foreach (TItem item in sortedItems)
                Add(item);
        }
    }
}
