/*
 * Wraps a single settable value of any type in a node derived from TreeNodeBase.
 */
namespace ZalviRen.Utils.Collections
{
    public class Node<TValue> : TreeNodeBase
    {
        public Node(TValue value)
        {
            Value = value;
        }

        public TValue Value { get; set; }
    }
}
