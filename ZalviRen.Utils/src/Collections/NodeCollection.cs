/*
 * Holds the ordered children of one tree node and keeps each child's Parent link in step with
 * membership: Add sets it to the owning node and removal clears it. The generic members cast every
 * child to the caller's node type, so a child of another type causes InvalidCastException.
 * Recursive walks go down through each node's Children collection, and collecting by predicate
 * hands the per-node work to TreeHelper.
 */
using System;

using System.Collections;
using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    public class NodeCollection : IEnumerable<ITreeNode>
    {
        private ITreeNode Parent { get; set; }
        private List<ITreeNode> Nodes { get; set; }

        public NodeCollection(ITreeNode parent)
        {
            Parent = parent;
            Nodes = new List<ITreeNode>();
        }

        public int Count
        {
            get { return Nodes.Count; }
        }

        public ITreeNode this[int i]
        {
            get { return Nodes[i]; }
        }

        public void Sort()
        {
            // List.Sort uses the default comparer, so the nodes must implement IComparable or this
            // throws InvalidOperationException.
            Nodes.Sort();
        }

        public void Add(ITreeNode child)
        {
            Nodes.Add(child);
            child.Parent = Parent;
        }

        public bool Remove(ITreeNode child)
        {
            // The link is cleared even when child is not in the list; the return value only
            // reports whether it was found.
            child.Parent = null;
            return Nodes.Remove(child);
        }

        public void RemoveAll<TNode>(Predicate<TNode> predicate) where TNode : ITreeNode
        {
            // The first pass resets Parent on each matching node and the second removes those same
            // nodes, so the predicate runs twice per node and must give the same answer both
            // times.
            CollectionHelper.ForEach(Nodes, n => { if (predicate((TNode) n)) n.Parent = default(TNode); });
            CollectionHelper.RemoveAll(Nodes, n => predicate((TNode) n));
        }

        public ITreeNode Find<TNode>(Predicate<TNode> predicate) where TNode : ITreeNode
        {
            return Nodes.Find(n => predicate((TNode) n));
        }

        public bool Exists<TNode>(Predicate<TNode> predicate) where TNode : ITreeNode
        {
            return Nodes.Exists(n => predicate((TNode) n));
        }

        public void ForEachSubtreeNode<TNode>(Action<TNode> action) where TNode : ITreeNode
        {
            foreach (ITreeNode n in this)
            {
                TNode typedNode = (TNode) n;
                action(typedNode);
                // This is a depth-first pre-order walk: a node's action runs before the actions of
                // any of its descendants.
                typedNode.Children.ForEachSubtreeNode(action);
            }
        }

        public List<TNode> CollectSubtreeRoots<TNode>(Predicate<TNode> predicate) where TNode : ITreeNode
        {
            var results = new List<TNode>();
            // Passing rootsOnly as true stops the descent at each match. If A matches and its
            // child B also matches, only A is returned.
            CollectSubtreeNodes(predicate, results, true);
            return results;
        }

        public void CollectSubtreeNodes<TNode>(Predicate<TNode> predicate, ICollection<TNode> collection,
                                               bool rootsOnly) where TNode : ITreeNode
        {
            foreach (ITreeNode node in this)
            {
                // Each top-level child starts its own recursion, and TreeHelper comes back into
                // this method through that node's Children.
                TreeHelper.CollectSubtreeNodes((TNode) node, predicate, collection, rootsOnly);
            }
        }

        public int IndexOf(ITreeNode n)
        {
            return Nodes.IndexOf(n);
        }

        public ITreeNode[] ToArray()
        {
            return Nodes.ToArray();
        }

        public List<TNew> ConvertAll<TNew>(Func<ITreeNode, TNew> converter)
        {
            return CollectionHelper.ConvertAll(this, converter);
        }

        #region IEnumerable<ITreeNode> Members

        public IEnumerator<ITreeNode> GetEnumerator()
        {
            return Nodes.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
