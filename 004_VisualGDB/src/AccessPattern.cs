/*
 * Models an access pattern as a tree of nodes: stores of a fixed size, and loops that repeat a
 * list of child nodes. TryMerge combines two nodes that have the same shape and returns null when
 * they cannot be combined. Loops merge their children pairwise by position. AbsorbIteration grows
 * a loop by one repetition, taking the latest iteration's nodes as its children.
 */
using System;
using System.Collections.Generic;

internal partial class AccessPattern
{
    private partial class StoreNode : AccessNode
    {
        /// <summary>
        /// A store's footprint pairs its size, field b as set from the constructor's size argument,
        /// with itself.
        /// </summary>
        public override AccessPattern.d Footprint => new AccessPattern.d(this.b, this.b);
        public StoreNode(uint size, uint referenceOffset)
        {
            this.b = size;
            this.d = referenceOffset;
        }

        public override string ToString() => $"Store {this.b} bytes, RefOffset={this.d}";

        /// <summary>
        /// Two stores merge only when their sizes match. The result is this node, so its reference
        /// offset is kept and the other's is dropped.
        /// </summary>
        public override AccessNode TryMerge(AccessNode other)
        {
            if (!(other is StoreNode store) || store.b != this.b)
                return null;
            return this;
        }
    }

    public abstract partial class AccessNode
    {
        public partial class LoopNode : AccessNode
        {
            public uint RepeatCount
            {
                get => a;
                private set => a = value;
            }
            public override AccessPattern.d Footprint => AccessPattern.d.c(d, RepeatCount);
            public LoopNode(uint repeatCount, params AccessNode[] children)
            {
                g = new List<AccessNode>();
                RepeatCount = repeatCount;

                g.AddRange(children);
                // Folds each child's d into this loop's d through AccessPattern.d.b, in child
                // order.
                foreach (AccessNode child in g)
                    d = AccessPattern.d.b(d, child.d);
            }

            public LoopNode(LoopNode other)
            {
                g = new List<AccessNode>();
                RepeatCount = other.RepeatCount;
                // Copies the child list so that merged copies can replace slots without touching
                // the source loop. The child nodes themselves stay shared.
                g = new List<AccessNode>(other.g);
                d = other.d;
            }

            public override string ToString() => $"{RepeatCount}-iteration loop";

            internal override void Emit(ju3 writer)
            {
                // The writer may be null: both writer calls are skipped, using accepts a null
                // resource, and children still get the null writer.
                writer?.d($"[repeat {RepeatCount} times]");
                using (writer?.b())
                    foreach (AccessNode child in g)
                        child.Emit(writer);
            }

            public override AccessNode TryMerge(AccessNode other)
            {
                // Loops merge only when their repeat counts and child counts are equal. The merge
                // works on a copy, so one failing child pair returns null and leaves this loop
                // unchanged.
                if (!(other is LoopNode loop) || loop.RepeatCount != RepeatCount || loop.g.Count != g.Count)
                    return null;

                LoopNode merged = new LoopNode(this);
                for (int index = 0; index < g.Count; index++)
                {
                    AccessNode mergedChild = g[index].TryMerge(loop.g[index]);
                    if (mergedChild == null)
                        return null;
                    merged.g[index] = mergedChild;
                }

                return merged;
            }

            /// <summary>
            /// Replaces each child with the matching node of a newly seen iteration and counts one
            /// more repetition. An iteration with a different node count throws instead.
            /// </summary>
            public void AbsorbIteration(AccessNode[] iteration)
            {
                if (iteration.Length != g.Count)
                    throw new Exception(string.Format("Invalid loop merging requested: " + iteration.Length + "/" + g.Count));

                for (int index = 0; index < iteration.Length; index++)
                    g[index] = iteration[index];
                RepeatCount++;
            }
        }
    }
}
