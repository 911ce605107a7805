/*
 * Holds keys and values in two parallel arrays of the same length, fixed at construction, so
 * Keys[i] pairs with Values[i]. Count and the first and last accessors read those arrays directly.
 */
namespace ZalviRen.Utils.Collections
{
    public class KeyValueCollection<TKey, TValue>
    {
        public KeyValueCollection(int count)
        {
            Keys = new TKey[count];
            Values = new TValue[count];
        }

        public TKey[] Keys { get; private set; }
        public TValue[] Values { get; private set; }

        public int Count
        {
            get { return Keys.Length; }
        }

        public TKey FirstKey
        {
            get { return Keys[0]; }
        }

        public TKey LastKey
        {
            // With count 0 both arrays are empty, so this and FirstKey throw
            // IndexOutOfRangeException; with count 3 this reads Keys[2].
            get { return Keys[Count - 1]; }
        }

        public TValue FirstValue
        {
            get { return Values[0]; }
        }

        public TValue LastValue
        {
            get { return Values[Count - 1]; }
        }
    }
}
