using System;
using System.Collections;
using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    /// <summary>
    /// Base for tree nodes. Enumerating a node walks its subtree depth-first, pre-order, starting
    /// with the node itself.
    /// </summary>
    public abstract class TreeNodeBase : ITreeNode, IEnumerable<ITreeNode>
    {
        private NodeCollection _children;
        public ITreeNode Parent { get; set; }

        public NodeCollection Children
        {
            // Created on first read, so IsLeaf and every traversal allocate an empty collection on
            // leaves.
            get { return _children ?? (_children = new NodeCollection(this)); }
            set { _children = value; }
        }

        public bool IsRoot
        {
            get { return Parent == null; }
        }

        public bool IsLeaf
        {
            get { return Children.Count < 1; }
        }

        /// <summary>Returns an <see cref="IEnumerable{TNode}"/> that traverses all ancestors (parents, whose parents, etc.) beginning with the immediate parent.</summary>
        /// <typeparam name="TNode">The type of the nodes.</typeparam>
        public IEnumerable<TNode> EnumerateAncestors<TNode>()
            where TNode : ITreeNode
        {
            var parent = Parent;
            while (parent != null)
            {
                yield return (TNode)parent;
                // Every ancestor must derive from TreeNodeBase, or this cast throws.
                parent = ((TreeNodeBase)parent).Parent;
            }
        }

        /// <summary>Travels upward through the node's ancestors, returning the first found matching based on the specified <paramref name="match">predicate</paramref>.</summary>
        /// <typeparam name="TNode">The type of the nodes.</typeparam>
        /// <param name="match">The predicate to use as a match. Returns the nearest ancestor node that matches.</param>
        /// <returns>The <typeparamref name="TNode">TNode</typeparamref> matching the predicate, or null if none were found.</returns>
        public TNode FindAncestor<TNode>(Predicate<TNode> match)
            where TNode : ITreeNode
        {
            foreach (var ancestor in EnumerateAncestors<TNode>())
                if (match(ancestor))
                    return ancestor;

            return default(TNode);
        }

        public bool Die()
        {
            // Returns false for a root. Otherwise it returns whether the parent's collection
            // removed this node.
            return Parent != null && ((TreeNodeBase)Parent).Children.Remove(this);
        }

        /// <summary>
        /// Recursive pre-order walk: a node with children A (which holds B) and C yields the node,
        /// A, B, C. Each level adds one nested iterator.
        /// </summary>
        IEnumerable<ITreeNode> Enumerate()
        {
            yield return this;

            foreach (TreeNodeBase child in Children)
                foreach (var childNode in child.Enumerate())
                    yield return childNode;
        }

        public IEnumerator<ITreeNode> GetEnumerator()
        {
            return Enumerate().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>Traverses this node's subtree (or "branch," if you prefer) and performs the specified <paramref name="action"/> on each node.</summary>
        /// <typeparam name="TNode">The type of the nodes.</typeparam>
        /// <param name="action">The action to be performed.</param>
        public void ForEachSubtreeNode<TNode>(Action<TNode> action)
            where TNode : ITreeNode
        {
            foreach (var node in this)
            {
                // Every node in the subtree must be a TNode, or this cast throws partway through
                // the walk.
                var downcast = (TNode)node;
                action(downcast);
            }
        }

        /// <summary>Returns a <see cref="List{TNode}"/> containing the roots of all subtrees (or "branches") beginning at this node and matching the specified <paramref name="predicate"/>.</summary>
        /// <typeparam name="TNode">The type of the nodes.</typeparam>
        /// <param name="predicate">A node must match this predicate to be included in the result set.</param>
        public List<TNode> CollectSubtreeRoots<TNode>(Predicate<TNode> predicate)
            where TNode : ITreeNode
        {
            var retval = new List<TNode>();

            TreeHelper.CollectSubtreeNodes((TNode)(ITreeNode)this, predicate, retval, true);

            return retval;
        }

        public int CountSubtreeNodes()
        {
            // Starts at 1 to count this node, so a leaf returns 1.
            var retval = 1;

            foreach (TreeNodeBase child in Children)
                retval += child.CountSubtreeNodes();

            return retval;
        }

        public List<TNode> GetSiblings<TNode>()
            where TNode : ITreeNode
        {
            var retval = new List<TNode>();
            if (IsRoot) return retval;

            foreach (TNode node in Parent.Children)
                retval.Add(node);

            // Removes the first entry equal to this node, leaving only its siblings.
            retval.Remove((TNode)(object)this);

            return retval;
        }

        public TNode2 Transform<TNode1, TNode2>(Func<TNode1, TNode2> converter)
            where TNode1 : class, ITreeNode
            where TNode2 : class, ITreeNode
        {
            // A null from the converter prunes this node and its whole subtree. Non-null children
            // are attached in their original order.
            var thisTransformed = converter((TNode1)(ITreeNode)this);

            if (thisTransformed == null)
                return null;

            foreach (TreeNodeBase child in Children)
            {
                var childTransformed = child.Transform(converter);

                if (childTransformed != null)
                    thisTransformed.Children.Add(childTransformed);
            }

            return thisTransformed;
        }
    }
}
