/*
 * Toolbar panel that widens one child to fill the width the other children leave free. The child
 * is the first one implementing IAutoStretchingToolBarControl, or else the first FrameworkElement
 * whose FillRemainingWidth attached value is true. This choice is cached and redone only when the
 * child count changes or the cached child leaves the collection. Measuring first shrinks the child
 * to its MinWidth, then widens it by the leftover width and measures again.
 */
using System;
using System.Linq;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.SmartTextEditors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
	public class AutoStretchingToolBarPanel : ToolBarPanel
	{
		FrameworkElement _AutoStretchedElement;
		/// <summary>
		/// Set to -1 so the first measure always picks a child, since no collection has that count.
		/// </summary>
		int _LastCheckedChildCount = -1;

		protected override Size MeasureOverride(Size constraint)
		{
			UIElementCollection children;
			//Need to use reflection to get right children collection yo stay compatible with .NET 3.5 and earlier
			if (Environment.Version.Major >= 4)
			{
				children = base.InternalChildren;
			}
			else
			{
				var childrenProperty = typeof(ToolBarPanel).GetProperty("UIElementCollection", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
				children = (UIElementCollection)childrenProperty.GetValue(this, new object[] { });
			}

			if (_LastCheckedChildCount != children.Count || (_AutoStretchedElement != null && !children.Contains(_AutoStretchedElement)))
			{
				_AutoStretchedElement = children.OfType<IAutoStretchingToolBarControl>().FirstOrDefault() as FrameworkElement;
				if (_AutoStretchedElement == null)
					_AutoStretchedElement = children.OfType<FrameworkElement>().FirstOrDefault(ToolBarProperties.GetFillRemainingWidth);
				_LastCheckedChildCount = children.Count;
			}
			var stretched = _AutoStretchedElement;
			if (stretched == null)
				return base.MeasureOverride(constraint);
			stretched.Width = Math.Max(stretched.MinWidth, 0);

			var initialSize = base.MeasureOverride(constraint);

			var remaining = constraint.Width - initialSize.Width;
			// Example: with a 500 constraint and 420 measured while the child is at MinWidth 50,
			// remaining is 80 and the child gets 50 + 80 - 2 = 128. A leftover of 2 or less keeps
			// the child at its minimum.
			if (remaining > 2)
			{
				//This is required for the textbox to render correctly (resizing the textbox does no work after all)
				stretched.Width = Math.Max((int)(stretched.MinWidth + remaining - 2), 0);
			}

			initialSize = base.MeasureOverride(constraint);

			return initialSize;
		}
	}
}
