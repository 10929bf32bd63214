/*
 * Handles a button placed inside an AdvancedComboBox item. On click it finds the enclosing
 * ComboBoxItem and its owning items control, notifies an AdvancedComboBox owner, and then runs the
 * normal click handling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Tools;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
	public class ComboBoxItemButton : Button
	{
		public ComboBoxItemButton() : base()
		{
		}

		protected override void OnClick()
		{
			var item = GUITools.FindVisualParent<ComboBoxItem>(this);
			if (item != null && ItemsControl.ItemsControlFromItemContainer(item) is AdvancedComboBox combobox)
				combobox.OnItemButtonClicked(item, this);
			base.OnClick();
		}
	}

}
