using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VisualGDB.WPF.SourceBars
{
	/// <summary>
	/// The bar above a source file that offers a path fix (its DataContext is the
	/// IPathSuggestionFixModel that PathFixSuggestionProvider gives for the file): the suggestion's
	/// text, its button (Execute), and a menu that hides the suggestion for now or for good.
	/// </summary>
	public class PathFixSuggestionBar : DockPanel
	{
		public PathFixSuggestionBar()
		{
			LastChildFill = true;
			Background = SystemColors.InfoBrush;

			var button = new Button { Margin = new Thickness(4, 2, 2, 2), Padding = new Thickness(6, 0, 6, 0) };
			button.SetBinding(ContentControl.ContentProperty, new Binding(nameof(IPathSuggestionFixModel.ButtonText)));
			button.Click += (s, e) => Model?.Execute();

			var temporaryHide = new MenuItem();
			temporaryHide.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding(nameof(IPathSuggestionFixModel.TemporaryHideText)));
			temporaryHide.Click += (s, e) => Model?.Hide(false);
			var permanentHide = new MenuItem();
			permanentHide.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding(nameof(IPathSuggestionFixModel.PermanentHideText)));
			permanentHide.Click += (s, e) => Model?.Hide(true);
			var hide = new Button { Content = "Hide", Margin = new Thickness(2), Padding = new Thickness(6, 0, 6, 0), ContextMenu = new ContextMenu() };
			hide.ContextMenu.Items.Add(temporaryHide);
			hide.ContextMenu.Items.Add(permanentHide);
			hide.Click += (s, e) =>
			{
				// The menu takes the bar's model as its DataContext when opened from the button.
				hide.ContextMenu.DataContext = DataContext;
				hide.ContextMenu.PlacementTarget = hide;
				hide.ContextMenu.IsOpen = true;
			};

			SetDock(hide, Dock.Right);
			SetDock(button, Dock.Right);
			Children.Add(hide);
			Children.Add(button);

			var text = new TextBlock { Margin = new Thickness(6, 2, 2, 2), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
			text.SetBinding(TextBlock.TextProperty, new Binding(nameof(IPathSuggestionFixModel.Text)));
			Children.Add(text);
		}

		IPathSuggestionFixModel Model => DataContext as IPathSuggestionFixModel;
	}
}
