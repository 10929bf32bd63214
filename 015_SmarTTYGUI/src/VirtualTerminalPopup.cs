/*
 * Builds the suggestion popup's visual tree in code: a bold title at the top, an italic hint at
 * the bottom and a list filling the rest. Each part binds by path to properties of whatever
 * DataContext is set. Selection is bound two-way, so the list and the controller stay in step, and
 * a mouse press on an item is passed to the controller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using SmarTTY.GUI.Backend;

namespace SmarTTY.GUI
{
	/// <summary>
	/// The suggestion popup of the smart terminal; its DataContext is the SuggestionPopupController
	/// of the current request.
	/// </summary>
	public class VirtualTerminalPopup : UserControl
	{
		readonly MainWindowController _Controller;

		public VirtualTerminalPopup(MainWindowController controller)
		{
			_Controller = controller;
			var title = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(4, 2, 4, 2) };
			title.SetBinding(TextBlock.TextProperty, "Title");
			var hint = new TextBlock { Margin = new Thickness(4), FontStyle = FontStyles.Italic };
			hint.SetBinding(TextBlock.TextProperty, "NoItemsHint");
			var list = new ListBox { MaxHeight = 300, MinWidth = 200 };
			list.SetBinding(ItemsControl.ItemsSourceProperty, "Items");
			// Both the index and the item are bound two-way, so whichever one the controller
			// changes moves the list's selection, and a user's pick updates both.
			list.SetBinding(Selector.SelectedIndexProperty, new Binding("SelectedIndex") { Mode = BindingMode.TwoWay });
			list.SetBinding(Selector.SelectedItemProperty, new Binding("SelectedItem") { Mode = BindingMode.TwoWay });
			list.DisplayMemberPath = "Text";
			// PreviewMouseDown tunnels, so the controller hears of the press before the ListBox
			// handles it.
			list.PreviewMouseDown += (s, e) =>
			{
				// OriginalSource is the element under the mouse, such as the text inside an item,
				// and it inherits that item's DataContext; presses whose DataContext is no Item
				// are ignored.
				var item = (e.OriginalSource as FrameworkElement)?.DataContext as SuggestionPopupController.Item;
				if (item != null)
					(DataContext as SuggestionPopupController)?.OnItemMouseDown(item);
			};
			var panel = new DockPanel();
			DockPanel.SetDock(title, Dock.Top);
			DockPanel.SetDock(hint, Dock.Bottom);
			panel.Children.Add(title);
			panel.Children.Add(hint);
			// The list is added last because a DockPanel stretches its last child over the space
			// left between title and hint.
			panel.Children.Add(list);
			Content = panel;
			// A resource reference, so the background follows the system window colour when it
			// changes.
			SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
		}
	}
}
