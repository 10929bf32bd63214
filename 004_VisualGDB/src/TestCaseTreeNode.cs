/*
 * Shows one mbed test case as a tree node, with icon and label chosen by the test item's a flag.
 * Its filter acts on a selection: for SelectionState.d2 it passes the test cases of all selected
 * ITestCaseItem entries to the view's b1 with the Enabled state. Method b lets the node take a
 * newer TestItem for the same case.
 */
using MeldeTia.Tools;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

internal class TestCaseTreeNode : TreeNodeBase
{
	private class TestCaseFilter : FilterBase, IFilter, ITestCaseItem
	{
		private TestTreeView treeView;

		private TestItem item;

		public MbedTestCase TestCase
		{
			get
			{
				return this.item.a_2;
			}
		}

		public object NoFilter
		{
			get
			{
				return SelectionState.b2;
			}
		}

		public TestCaseFilter(TestTreeView device, TestItem testCase)
		{
			this.treeView = device;
			this.item = testCase;
		}

		public bool? g(object context)
		{
			if (context is SelectionState)
			{
				SelectionState selectionState = (SelectionState)context;
				// Only d2 yields true; other states and contexts that are not a SelectionState
				// yield null.
				if (selectionState == SelectionState.d2)
				{
					return true;
				}
			}
			return null;
		}

		public void d(FilterContext en, object context)
		{
			// Treats this filter as the only selected item and drops the extra items.
			this.CollectSelected(en, context, new FilterBase[1]
			{
				this
			}, out FilterBase[] _);
		}

		public void CollectSelected(FilterContext lid, object context, FilterBase[] stableSelectedCommands, out FilterBase[] extraCommands)
		{
			extraCommands = null;
			if (context is SelectionState)
			{
				SelectionState selectionState = (SelectionState)context;
				if (selectionState == SelectionState.d2)
				{
					ITestCaseItem[] array = stableSelectedCommands.OfType<ITestCaseItem>().ToArray();
					this.treeView.b1(array.ArraySelect((ITestCaseItem a) => a.TestCase), MbedTestCaseState.Enabled);
					// The matched items are returned; for any other context extraCommands stays
					// null.
					extraCommands = array;
				}
			}
		}
	}

	public TestItem Item
	{
		get
		{
			return this.e;
		}
		private set
		{
			this.e = value;
		}
	}

	public TestCaseTreeNode(TestTreeView device, TestItem testCase)
		: base(device, false)
	{
		if (testCase.a)
		{
			base.h1 = TreeIcons.ImageIndex.Test;
			base.v = testCase.a_2.Name + " (loading...)";
		}
		else
		{
			base.h1 = TreeIcons.ImageIndex.ExcludedTest;
			base.v = PathFormatter.n(testCase.a_2.FullPath);
		}
		this.t = new TestCaseFilter(device, testCase);
	}

	public override bool b(object item)
	{
		TestItem q = item as TestItem;
		if (q == null)
		{
			return false;
		}
		// With no item stored yet, any TestItem is accepted. Otherwise a differing name or a flag
		// is rejected and the stored item stays unchanged.
		if (this.Item != null)
		{
			if (this.Item.a_2.Name != q.a_2.Name)
			{
				return false;
			}
			if (this.Item.a != q.a)
			{
				return false;
			}
		}
		this.Item = q;
		return true;
	}
}
