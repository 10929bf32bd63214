/*
 * A PortableSimpleControl that keeps an ordered list of child visuals through a nested
 * ChildCollection. That list backs GetVisualChild, VisualChildrenCount and LogicalChildren.
 * AddVisualChild and AddLogicalChild are hidden behind error-level Obsolete members, so subclass
 * code must change children through that collection. Measuring asks for the finite space offered,
 * without measuring the children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PortableSimpleControlWithChildren : PortableSimpleControl
	{
		protected ChildCollection Children { get; }

		public bool UpdateLogicalChildren { get; protected set; } = true;
	
		public PortableSimpleControlWithChildren()
		{
			Children = new ChildCollection(this);
		}
		
		void DoAddChild(Visual v)
		{
			// Calls through base explicitly, because the new Obsolete overloads below turn any
			// direct call into a compile error.
			base.AddVisualChild(v);
			base.AddLogicalChild(v);
		}

		protected override System.Collections.IEnumerator LogicalChildren
		{
			get
			{
				return Children.GetEnumerator();
			}
		}

		/// <summary>
		/// Positions follow the ChildCollection list, and a later child is drawn above an earlier
		/// one. Indexes outside the list throw.
		/// </summary>
		protected sealed override Visual GetVisualChild(int index)
		{
			return Children[index];
		}

		protected sealed override int VisualChildrenCount
		{
			get
			{
				return Children.Count;
			}
		}

		/// <summary>
		/// Asks for the whole finite space offered and does not measure the children.
		/// </summary>
		protected override System.Windows.Size MeasureOverride(System.Windows.Size constraint)
		{
			// An infinite side counts as 0. Example: a constraint of 300 by infinity, as in a
			// vertical StackPanel, gives a desired size of 300 by 0.
			return new System.Windows.Size(double.IsInfinity(constraint.Width) ? 0 : constraint.Width, double.IsInfinity(constraint.Height) ? 0 : constraint.Height);
		}

		[Obsolete("Use VisualChildren.Add() instead", true)]
		protected new void AddVisualChild(Visual child) => base.AddVisualChild(child);

		[Obsolete("Use VisualChildren.Add() instead", true)]
		protected new void AddLogicalChild(object child) => base.AddLogicalChild(child);


		/// <summary>
		/// Adding to or removing from this collection also registers or unregisters the child with
		/// the control, so the list stays the single record of the children.
		/// </summary>
		public class ChildCollection : IEnumerable<Visual>
		{
			private readonly PortableSimpleControlWithChildren _Control;
			private List<Visual> _VisualChildren = new List<Visual>();
			public ChildCollection(PortableSimpleControlWithChildren control)
			{
				_Control = control;
			}

			public int Count => _VisualChildren.Count;
			public Visual this[int index] => _VisualChildren[index];
			public IEnumerator<Visual> GetEnumerator() => _VisualChildren.GetEnumerator();
			public void Clear()
			{
				// Every child leaves both the visual and the logical tree before the list is
				// emptied.
				foreach (var item in _VisualChildren)
				{
					_Control.RemoveVisualChild(item);
					_Control.RemoveLogicalChild(item);
				}
				_VisualChildren.Clear();
			}

			public void Remove(Visual visual)
			{
				// The list removal is done before the visual is detached from the control.
				_VisualChildren.Remove(visual);
				_Control.RemoveVisualChild(visual);
				_Control.RemoveLogicalChild(visual);
			}

			public void RemoveAll<ChildTy>(HashSet<ChildTy> items) where ChildTy : Visual
			{
				// Only entries of type ChildTy that are in the set leave the list, and the set's
				// members are then detached.
				_VisualChildren.RemoveAll(x => (x is ChildTy) && items.Contains((ChildTy)x));
				foreach (var item in items)
				{
					_Control.RemoveVisualChild(item);
					_Control.RemoveLogicalChild(item);
				}
			}

			public void AddRange(IEnumerable<Visual> items)
			{
				// The items are appended first and then attached one by one, in the same order.
				_VisualChildren.AddRange(items);
				foreach (var i in items)
					_Control.DoAddChild(i);
			}

			public void Add(Visual v)
			{
				_VisualChildren.Add(v);
				_Control.DoAddChild(v);
			}

			public void Insert(int index, Visual v)
			{
				// The insert position sets the drawing order. Index 0 places v under all existing
				// children.
				_VisualChildren.Insert(index, v);
				_Control.DoAddChild(v);
			}

			public void RemoveRange(int index, int count)
			{
				// The entries are detached before the removal, while index + i still finds them.
				// Example: index 1 and count 2 detach entries 1 and 2.
				for (int i = 0; i < count; i++)
				{
					_Control.RemoveVisualChild(_VisualChildren[index + i]);
					_Control.RemoveLogicalChild(_VisualChildren[index + i]);
				}
				_VisualChildren.RemoveRange(index, count);
			}
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _VisualChildren.GetEnumerator();
		}
	}
}
