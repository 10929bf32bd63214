/*
 * Wraps a WPF DependencyObject so automated tests can inspect and search its visual tree through
 * the AutoTests interfaces. Each member that reads the tree runs inside
 * ExtensionHost.SafeInvokeFunc or SafeInvokePropertyGetter. Each node found is returned as a new
 * wrapper, and a null node comes back as null.
 */
using System.Windows;
using System.Windows.Automation;
using System.Collections.Generic;
using System.Windows.Media;

namespace VisualGDB
{
	public class WPFControlWrapper : SafeInvocationTarget, AutoTests.IWPFControlWrapper
	{
		System.Windows.DependencyObject _Control;

		public WPFControlWrapper(System.Windows.DependencyObject control) { _Control = control; }

		public int ChildrenCount => ExtensionHost.SafeInvokeFunc(() => VisualTreeHelper.GetChildrenCount(_Control));

		public AutoTests.IWPFControlWrapper GetChild(int index)
		{
			return ExtensionHost.SafeInvokeFunc(() =>
			{
				var child = VisualTreeHelper.GetChild(_Control, index);
				if (child == null)
					return null;

				return new WPFControlWrapper(child);
			});
		}

		/// <summary>
		/// Pairs a node with the node it was reached from, so a search can return the parent of a
		/// match. The root's parent is null.
		/// </summary>
		struct QueuedControl
		{
			public readonly System.Windows.DependencyObject Control;
			public readonly System.Windows.DependencyObject Parent;

			public QueuedControl(System.Windows.DependencyObject control, System.Windows.DependencyObject parent)
			{
				Control = control;
				Parent = parent;
			}
		}

		/// <summary>
		/// Breadth-first search: each pass checks one depth level in child order and gathers the
		/// next, so the shallowest match wins. maxLevel caps the levels checked, and 1 tests only
		/// this control. A matching root with returnParentOfMatchingObject yields null, as does no
		/// match at all.
		/// </summary>
		public AutoTests.IWPFControlWrapper FindControlRecursively(AutoTests.WPFControlSearchRequest rq, int maxLevel = int.MaxValue, bool returnParentOfMatchingObject = false)
		{
			return ExtensionHost.SafeInvokeFunc(() =>
			{
				List<QueuedControl> current = new List<QueuedControl>() { new QueuedControl(_Control, null) };
				for (int i = 0; i < maxLevel && current.Count > 0; i++)
				{
					var next = new List<QueuedControl>();
					foreach (var c in current)
					{
						if (rq.IsMatch(c.Control))
							return Wrap(returnParentOfMatchingObject ? c.Parent : c.Control);
						var nChildren = VisualTreeHelper.GetChildrenCount(c.Control);
						for (int j = 0; j < nChildren; j++)
						{
							var child = VisualTreeHelper.GetChild(c.Control, j);
							if (child != null)
								next.Add(new QueuedControl(child, c.Control));
						}
					}
					current = next;
				}
				return null;
			});
		}

		public string DumpControlTree()
		{
			return ExtensionHost.SafeInvokeFunc(() =>
			   {
				   System.IO.StringWriter sw = new System.IO.StringWriter();
				   DumpControlTree(sw, _Control, "");
				   return sw.ToString();
			   });
		}

		/// <summary>
		/// Writes one line per node: the type name plus any automation ID and Name, with one more
		/// leading dot per depth level. For example, a Grid holding a Button named Ok gives "Grid"
		/// then ".Button [Name=Ok]".
		/// </summary>
		static void DumpControlTree(System.IO.StringWriter sw, DependencyObject control, string indent)
		{
			var automationID = AutomationProperties.GetAutomationId(control);
			var name = (control as FrameworkElement)?.Name;
			var className = control.GetType().Name;
			if (!string.IsNullOrEmpty(automationID))
				className += " [AutomationID=" + automationID + "]";
			if (!string.IsNullOrEmpty(name))
				className += " [Name=" + name + "]";
			sw.WriteLine(indent + className);

			var nChildren = VisualTreeHelper.GetChildrenCount(control);
			for (int i = 0; i < nChildren; i++)
			{
				var child = VisualTreeHelper.GetChild(control, i);
				if (child != null)
					DumpControlTree(sw, child, indent + ".");
			}
		}

		/// <summary>
		/// Unlike GetChild's callers, this keeps a null child as a null entry, so the array length
		/// always equals the child count.
		/// </summary>
		public AutoTests.IWPFControlWrapper[] DirectChildren
		{
			get
			{
				return ExtensionHost.SafeInvokeFunc<AutoTests.IWPFControlWrapper[]>(() =>
				{
					var n = VisualTreeHelper.GetChildrenCount(_Control);
					var result = new AutoTests.IWPFControlWrapper[n];
					for (int c = 0; c < n; c++)
						result[c] = Wrap(VisualTreeHelper.GetChild(_Control, c));
					return result;
				});
			}
		}

		public AutoTests.IWPFControlWrapper Parent => ExtensionHost.SafeInvokePropertyGetter(() => Wrap(VisualTreeHelper.GetParent(_Control)));

		public static WPFControlWrapper Wrap(DependencyObject obj)
		{
			if (obj == null)
				return null;
			return new WPFControlWrapper(obj);
		}

		public AutoTests.IAutomationPeerWrapper GetAutomationPeer()
		{
			return ExtensionHost.SafeInvokeFunc(() => AutomationPeerWrapper.Wrap(AutoTests.AutomationPeerSearchRequest.GetPeer(_Control)));
		}
	}
}
