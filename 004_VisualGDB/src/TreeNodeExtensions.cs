/*
 * Depth-first pre-order walks of a container's subtree, in which each child is followed by all of
 * its descendants.
 */
using System;
using System.Collections.Generic;

public static class TreeNodeExtensions
{
    public static IEnumerable<TCommonBase> Descendants<TCommonBase>(this IObservableList<TCommonBase> container) where TCommonBase : ContainerTreeNode<TCommonBase>
    {
        foreach (var child in container)
        {
            yield return child;
            // Reading ChildNodes creates and loads each child's list, so a full walk loads the
            // whole tree.
            foreach (var n in child.ChildNodes.Descendants())
                yield return n;
        }
    }

    /// <summary>
    /// The enum type must be given explicitly, because it appears only in a constraint and cannot
    /// be inferred.
    /// </summary>
    public static IEnumerable<TCommonBase> HighlightableDescendants<TCommonBase,THighlightEnum>(this IObservableList<TCommonBase> container) where TCommonBase : HighlightableTreeNode<TCommonBase,THighlightEnum> where THighlightEnum : Enum
    {
        foreach (var child in container)
        {
            yield return child;
            foreach (var n in child.ChildNodes.HighlightableDescendants<TCommonBase, THighlightEnum>())
                yield return n;
        }
    }
}
