/*
 * Defines leaf and group nodes of a schema tree, and how they become model elements or a flat list
 * of entries. A leaf converts to a SchemaLeafElement carrying its name and value. A group matches
 * only a SchemaGroupElement, handing its children and that element's contents to SchemaBuilder.a.
 * When flattening, a group adds one entry for itself and then recurses into each child in order.
 */
using System.Collections.Generic;
using System.Linq;

internal partial class SchemaBuilder
{
	private abstract partial class SchemaNode
	{
		public partial class LeafSchemaNode : SchemaNode
		{
			public override string ToString()
			{
				return string.Concat(base.b, ": ", b);
			}

			public override ym1.SchemaElement ToModel()
			{
				ym1.SchemaElement.SchemaLeafElement element = new ym1.SchemaElement.SchemaLeafElement();
				((ym1.SchemaElement)element).a = base.b;
				element.d = b;
				return element;
			}
		}

		public partial class GroupSchemaNode : SchemaNode
		{
			public override int EndIndex
			{
				// A group ends where its last child ends; with no children it falls back to its
				// own a.
				get { return c.LastOrDefault()?.c ?? a; }
			}

			public override bool TryMatch(ym1.SchemaElement element, List<SchemaBuilder.l> entries)
			{
				ym1.SchemaElement.SchemaGroupElement group = element as ym1.SchemaElement.SchemaGroupElement;
				if (group != null)
				{
					// Without children, the trailing text is e joined with SchemaBuilder.e.
					SchemaBuilder.a(c, group.b, entries, ((SchemaNode)this).c, c.LastOrDefault()?.e ?? string.Concat(e, SchemaBuilder.e));
					return true;
				}
				return false;
			}

			public override void CollectInto(List<SchemaBuilder.l> entries)
			{
				entries.Add(new SchemaBuilder.l { b = SchemaBuilder.k.b, e = a });
				foreach (SchemaNode child in c)
					child.CollectInto(entries);
			}

			public GroupSchemaNode()
			{
				c = new List<SchemaNode>();
			}
		}
	}
}
