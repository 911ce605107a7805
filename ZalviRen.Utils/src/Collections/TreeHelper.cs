/*
 * Visits a node and then its descendants depth-first, adding each node the predicate accepts. With
 * rootsOnly, a match stops the descent below it, so only the topmost matches are collected.
 */
using System;
using System.Collections.Generic;

namespace ZalviRen.Utils.Collections
{
    static class TreeHelper
    {
        public static void CollectSubtreeNodes<TNode>(TNode root, Predicate<TNode> predicate, ICollection<TNode> collection, bool rootsOnly) where TNode : ITreeNode
        {
            if (predicate(root))
            {
                collection.Add(root);
                if (rootsOnly) return;
            }
            root.Children.CollectSubtreeNodes(predicate, collection, rootsOnly);
        }
    }
}
