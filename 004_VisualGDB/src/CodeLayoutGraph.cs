/*
 * Builds a tree of layout regions. Section nodes hold child regions and optional fragments, and
 * array nodes hold a fixed set of equal-sized element sections. Both expose their children through
 * Edges.
 */
using System.Collections.Generic;

public partial class CodeLayoutGraph
{
	private partial class LayoutNode : LayoutElements.INode, LayoutElements.IEdge, LayoutElements.IFragment
	{
		private class SectionNode : Region
		{
			readonly List<Region> children;
			List<Fragment> fragments;

			public override IEnumerable<LayoutElements.IEdge> Edges
			{
				// Returns a copy, so a caller iterating the edges is unaffected by later
				// CreateChild calls.
				get { return children.ToArray(); }
			}

			public override IEnumerable<LayoutElements.IFragment> Fragments
			{
				// Null, not an empty sequence, until the first AddFragment call.
				get { return fragments?.ToArray(); }
			}

			public Fragment AddFragment(Fragment fragment)
			{
				if (fragments == null)
					fragments = new List<Fragment>();
				fragments.Add(fragment);
				return fragment;
			}

			public SectionNode(SectionNode parent, uint offset) : base(parent, offset)
			{
				children = new List<Region>();
			}

			public SectionNode(uint offset, uint size) : base(offset, size)
			{
				children = new List<Region>();
			}

			public SectionNode CreateChild(uint offset)
			{
				var child = new SectionNode(this, offset);
				children.Add(child);
				return child;
			}

			public override string ToString()
			{
				return string.Format("[+{0}/{1}]", base.Offset, Size);
			}
		}

		private class ArrayNode : Region
		{
			readonly uint elementSize;
			/// <summary>
			/// The elements are made with the offset/size constructor, so they have no parent node.
			/// Edges returns this array itself rather than a copy.
			/// </summary>
			readonly SectionNode[] elements;

			public override IEnumerable<LayoutElements.IEdge> Edges
			{
				get { return elements; }
			}

			public override IEnumerable<LayoutElements.IFragment> Fragments
			{
				get { return null; }
			}

			public override string Description
			{
				// For example, 3 elements of 8 bytes append " [3x8]" to the base description.
				get { return base.Description + string.Format(" [{0}x{1}]", elements.Length, elementSize); }
			}

			/// <summary>
			/// Element i is a section at offset i * elementSize. For example, an elementSize of 8
			/// with 3 elements gives offsets 0, 8 and 16. Each element takes elementSize as its size.
			/// </summary>
			public ArrayNode(SectionNode parent, uint elementSize, uint count) : base(parent, 0u)
			{
				this.elementSize = elementSize;
				elements = new SectionNode[(int)count];
				for (uint i = 0u; i < count; i++)
					elements[(int)i] = new SectionNode(i * elementSize, elementSize);
			}

			public override string ToString()
			{
				// For example, an array at offset 16 with 3 elements of 8 bytes prints "[+16 + 3 x
				// 8]".
				return string.Format("[+{0} + {1} x {2}]", Offset, elements.Length, elementSize);
			}
		}
	}
}
