/*
 * Builds a tree of property-sheet nodes from flat registrations that each carry a category path.
 * RegisterNode walks, or creates, one NodeInsertionContext per path segment under a shared root.
 * Complete turns each context into a CategoryNode, ordered case-insensitively by name, followed by
 * that context's direct nodes sorted by Name. Example: A registered under ("X","Y") and B with no
 * category give root categories "Other" holding B and "X" holding "Y" holding A.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GardaTec.Settings
{
	public class ObservablePropertyTreeBuilder
	{
		public class NodeInsertionContext
		{
			Dictionary<string, NodeInsertionContext> _ChildContextsByName = new Dictionary<string, NodeInsertionContext>();
			List<ObservablePropertySheet.SinglePropertyNodeBase> _DirectNodes = new List<ObservablePropertySheet.SinglePropertyNodeBase>();

			/// <summary>
			/// Repeated names return the same context; the lookup is case-sensitive, so "Foo" and
			/// "foo" become separate categories.
			/// </summary>
			public NodeInsertionContext ProvideCategory(string name)
			{
				NodeInsertionContext context;
				if(!_ChildContextsByName.TryGetValue(name, out context))
				{
					context = new NodeInsertionContext();
					_ChildContextsByName[name] = context;
				}
				return context;
			}

			public void AddNode(ObservablePropertySheet.SinglePropertyNodeBase node)
			{
				_DirectNodes.Add(node);
			}

			public ObservablePropertySheet.NodeBase[] Complete(bool flattenIfPossible = false)
			{
				// Flattening repeats down a chain of single categories. Example: a root whose only
				// content is "X" holding only "Y" returns Y's contents directly.
				if (flattenIfPossible && _ChildContextsByName.Count == 1 && _DirectNodes.Count == 0)
					return _ChildContextsByName.Values.First().Complete(flattenIfPossible);

				List<ObservablePropertySheet.NodeBase> result = new List<ObservablePropertySheet.NodeBase>();

				foreach (string name in _ChildContextsByName.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
				{
					var categoryNode = new ObservablePropertySheet.CategoryNode(name);
					// Children are always built unflattened, so only the top of the tree can
					// collapse.
					foreach(var child in _ChildContextsByName[name].Complete(false))
						categoryNode.Nodes.Add(child);
					result.Add(categoryNode);
				}

				foreach (var child in _DirectNodes.OrderBy(x=>x.Name, StringComparer.OrdinalIgnoreCase))
					result.Add(child);

				return result.ToArray();
			}
		}

		public ObservablePropertySheet.NodeBase[] Complete(bool flattenIfPossible = false)
		{
			return _RootContext.Complete(flattenIfPossible);
		}

		public NodeInsertionContext GetRootContext()
		{
			return _RootContext;
		}

		const string DefaultCategory = "Other";
		readonly NodeInsertionContext _RootContext = new NodeInsertionContext();
		public void RegisterNode(ObservablePropertySheet.SinglePropertyNodeBase node, params string[] category)
		{
			// A null or empty path, or a path made of a single null, puts the node under "Other".
			if (category == null || category.Length == 0 || category.Length == 1 && category[0] == null)
				category = new[] { DefaultCategory };

			var context = _RootContext;
			foreach (var c in category)
				context = context.ProvideCategory(c);

			context.AddNode(node);
		}
	}
}
