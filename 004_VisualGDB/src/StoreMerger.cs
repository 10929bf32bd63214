/*
 * Models store operations as nodes with a size range and merges nodes that match structurally.
 * Sized and fixed stores merge only with the same kind and size, and the result is the receiving
 * node. Loops merge when their counts and child counts match and every child pair merges; the
 * result is a new copy. MergeIterations folds one more iteration into a loop.
 */
using System;
using System.Collections.Generic;

internal partial class StoreMerger
{
	private class StoreSized : StoreNode
	{
		readonly uint size;
		readonly uint refOffset;

		public override SizeRange Range
		{
			// A sized store has one exact size, so both ends of its range are equal.
			get { return new SizeRange(size, size); }
		}

		public StoreSized(uint size, uint refOffset)
		{
			this.size = size;
			this.refOffset = refOffset;
		}

		public override string ToString()
		{
			return string.Format("Store {0} bytes, RefOffset={1}", size, refOffset);
		}

		public override StoreNode TryMerge(StoreNode other)
		{
			StoreSized sized = other as StoreSized;
			if (sized == null || sized.size != size)
				return null;
			// The merged result is this node, so the other node's RefOffset is dropped.
			return this;
		}
	}

	public abstract partial class StoreNode
	{
		public class FixedStore : StoreNode
		{
			readonly int sizeLog2;

			public uint ByteCount
			{
				// For example, a sizeLog2 of 2 gives 4 bytes and a sizeLog2 of 3 gives 8.
				get { return 1u << sizeLog2; }
			}

			public override SizeRange Range
			{
				get { return new SizeRange(ByteCount, ByteCount); }
			}

			public FixedStore(int sizeLog2)
			{
				this.sizeLog2 = sizeLog2;
			}

			public override StoreNode TryMerge(StoreNode other)
			{
				FixedStore store = other as FixedStore;
				if (store == null || store.sizeLog2 != sizeLog2)
					return null;
				return this;
			}

			public override string ToString()
			{
				return string.Format("Store {0} bytes", ByteCount);
			}
		}

		public class RepeatStore : StoreNode
		{
			List<StoreNode> children = new List<StoreNode>();
			SizeRange range;
			uint count;

			public uint Count
			{
				get { return count; }
				private set { count = value; }
			}

			public override SizeRange Extent
			{
				// The range of one iteration, built by appending every child's range, is repeated
				// Count times.
				get { return SizeRange.Repeat(range, Count); }
			}

			public RepeatStore(uint count, params StoreNode[] children)
			{
				Count = count;
				this.children.AddRange(children);
				foreach (StoreNode child in this.children)
					range = SizeRange.Append(range, child.Range);
			}

			public RepeatStore(RepeatStore other)
			{
				Count = other.Count;
				// The list is copied so TryMerge can replace children of the merged loop without
				// touching the original.
				children = new List<StoreNode>(other.children);
				range = other.range;
			}

			public override string ToString()
			{
				return string.Format("{0}-iteration loop", Count);
			}

			internal override void EmitBody(IndentedStringWriter writer)
			{
				writer?.WriteLine(string.Format("[repeat {0} times]", Count));
				// With a null writer nothing is written, since using accepts a null resource, but
				// each child's EmitBody still runs with null.
				using (writer?.BeginScope())
				{
					foreach (StoreNode child in children)
						child.EmitBody(writer);
				}
			}

			public override StoreNode TryMerge(StoreNode other)
			{
				RepeatStore loop = other as RepeatStore;
				if (loop != null && loop.Count == Count && loop.children.Count == children.Count)
				{
					RepeatStore merged = new RepeatStore(this);
					for (int i = 0; i < children.Count; i++)
					{
						StoreNode item = children[i].TryMerge(loop.children[i]);
						// One child pair that cannot merge makes the whole loop unmergeable.
						if (item == null)
							return null;
						merged.children[i] = item;
					}
					return merged;
				}
				return null;
			}

			public void MergeIterations(StoreNode[] iteration)
			{
				if (iteration.Length != children.Count)
					throw new Exception(string.Format("Invalid loop merging requested: {0}/{1}", iteration.Length, children.Count));

				for (int i = 0; i < iteration.Length; i++)
					children[i] = iteration[i];
				Count++;
			}
		}
	}
}
