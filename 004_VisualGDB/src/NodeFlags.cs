using System;

public static class NodeFlags
{
    /// <summary>
    /// Clears the filtered-out flag on the node and every descendant, so the whole subtree is
    /// shown.
    /// </summary>
    public static void ClearRecursive(GridItem item)
    {
        item.IsFilteredOut = false;
        foreach (GridItem child in item.Children)
            ClearRecursive(child);
    }

    /// <summary>
    /// Sets the filtered-out flag on the node and every descendant, so the whole subtree is hidden.
    /// </summary>
    public static void SetRecursive(GridItem item)
    {
        item.IsFilteredOut = true;
        foreach (GridItem child in item.Children)
            SetRecursive(child);
    }

    /// <summary>
    /// Marks the subtree as visible if the node matches the predicate. Otherwise, only the matching children (and their parents) are left visible.
    /// Returns true if the node or any of its children matched.
    /// </summary>
    public static bool TryMarkSubtree(GridItem item, NodePredicate predicate)
    {
        // A matching node shows its entire subtree; its children are not tested against the
        // predicate.
        if (predicate(item))
        {
            ClearRecursive(item);
            return true;
        }

        bool matched = false;
        // Every child is visited even after a match, using |= rather than ||, so each sibling
        // subtree gets its flags set.
        foreach (GridItem child in item.Children)
            matched |= TryMarkSubtree(child, predicate);

        // A node with no children and no match ends up hidden.
        item.IsFilteredOut = !matched;
        return matched;
    }

    /// <summary>
    /// Connect hides the subtree, Start shows it, Deploy shows only this node with its descendants
    /// hidden, Finish shows this node and evaluates its children on their own, and any other
    /// result defers to the children.
    /// </summary>
    public static bool EvaluateSubtree(GridItem item, Func<GridItem, ProgressPhase> evaluate, bool expandMatches = false)
    {
        switch (evaluate(item))
        {
            case ProgressPhase.Connect:
                SetRecursive(item);
                return false;
            case ProgressPhase.Start:
                ClearRecursive(item);
                return true;
            case ProgressPhase.Deploy:
                SetRecursive(item);
                item.IsFilteredOut = false;
                return true;
            case ProgressPhase.Finish:
                foreach (GridItem child in item.Children)
                    EvaluateSubtree(child, evaluate, expandMatches);
                item.IsFilteredOut = false;
                return true;
            default:
                bool matched = false;
                foreach (GridItem child in item.Children)
                    matched |= EvaluateSubtree(child, evaluate, expandMatches);

                item.IsFilteredOut = !matched;
                // Only nodes that stay visible because of a descendant are expanded; a node that
                // matched itself keeps its collapsed state.
                if (matched & expandMatches)
                    item.IsExpanded = true;
                return matched;
        }
    }

    /// <summary>
    /// A value inherited from an ancestor skips the evaluator, so the evaluator is never called for
    /// anything below a Connect, Start or Deploy result.
    /// </summary>
    public static bool? ResolveCached<TNode>(ref bool? cachedValue, TNode node, Func<TNode, ProgressPhase> evaluate)
    {
        if (cachedValue.HasValue)
            return cachedValue.Value;

        return ResolveResult(ref cachedValue, evaluate(node));
    }

    /// <summary>
    /// Converts the evaluation result into a node value. The value that is inherited by the children nodes is stored in <paramref name="cachedValue"/>.
    /// Returns null if the value depends on the children nodes.
    /// </summary>
    public static bool? ResolveResult(ref bool? cachedValue, ProgressPhase phase)
    {
        // Finish makes this node pass but stores nothing, so the children are still evaluated on
        // their own.
        switch (phase)
        {
            case ProgressPhase.Connect:
                cachedValue = false;
                return false;
            case ProgressPhase.Start:
                cachedValue = true;
                return true;
            // Deploy passes this node but makes every descendant fail.
            case ProgressPhase.Deploy:
                cachedValue = false;
                return true;
            case ProgressPhase.Finish:
                return true;
            default:
                return null;
        }
    }

    /// <summary>
    /// The node is visible only when both rules pass; a rule that returned null takes its value
    /// from whether any child is visible.
    /// </summary>
    public static bool EvaluateAndPair(GridItem item, Func<GridItem, ProgressPhase> first, Func<GridItem, ProgressPhase> second, bool? firstCached = null, bool? secondCached = null)
    {
        // The cached values are passed by value to each child call, so an inherited value reaches
        // only this node's subtree and never its siblings.
        bool? firstResult = ResolveCached(ref firstCached, item, first);
        bool? secondResult = ResolveCached(ref secondCached, item, second);

        bool anyChild = false;
        // Children are always walked, even when a rule already failed here, so every descendant's
        // flag is updated.
        foreach (GridItem child in item.Children)
            anyChild |= EvaluateAndPair(child, first, second, firstCached, secondCached);

        if (!firstResult.HasValue)
            firstResult = anyChild;
        if (!secondResult.HasValue)
            secondResult = anyChild;

        bool result = firstResult.Value && secondResult.Value;
        item.IsFilteredOut = !result;
        return result;
    }

    /// <summary>
    /// Same as EvaluateAndPair with a third rule that must also pass.
    /// </summary>
    public static bool EvaluateAndTriple(GridItem item, Func<GridItem, ProgressPhase> first, Func<GridItem, ProgressPhase> second, Func<GridItem, ProgressPhase> third, bool? firstCached = null, bool? secondCached = null, bool? thirdCached = null)
    {
        bool? firstResult = ResolveCached(ref firstCached, item, first);
        bool? secondResult = ResolveCached(ref secondCached, item, second);
        bool? thirdResult = ResolveCached(ref thirdCached, item, third);

        bool anyChild = false;
        foreach (GridItem child in item.Children)
            anyChild |= EvaluateAndTriple(child, first, second, third, firstCached, secondCached, thirdCached);

        if (!firstResult.HasValue)
            firstResult = anyChild;
        if (!secondResult.HasValue)
            secondResult = anyChild;
        if (!thirdResult.HasValue)
            thirdResult = anyChild;

        bool result = firstResult.Value && secondResult.Value && thirdResult.Value;
        item.IsFilteredOut = !result;
        return result;
    }

    public delegate bool NodePredicate(GridItem item);
}
