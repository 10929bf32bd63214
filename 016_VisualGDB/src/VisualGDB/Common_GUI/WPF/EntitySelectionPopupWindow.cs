using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.LanguageServices.Interfaces;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// A small list at a point of the screen that asks which of several entities is meant (the
	/// code-sense host's ShowEntitySelectionPopup: several symbols under the cursor): each shows its
	/// icon and text. Enter, a click or a double click picks one; Escape or leaving the list picks
	/// none (null).
	/// </summary>
	public class EntitySelectionPopupWindow : Window
	{
		readonly ListBox _List = new ListBox { MinWidth = 200, MaxHeight = 300, BorderThickness = new Thickness(1) };
		ISimpleSelectableEntity _Result;
		bool _Closing;

		EntitySelectionPopupWindow(Point position, IEnumerable<ISimpleSelectableEntity> entities)
		{
			WindowStyle = WindowStyle.None;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			SizeToContent = SizeToContent.WidthAndHeight;
			WindowStartupLocation = WindowStartupLocation.Manual;
			Left = position.X;
			Top = position.Y;

			foreach (var entity in entities)
			{
				var row = new StackPanel { Orientation = Orientation.Horizontal, Tag = entity };
				row.Children.Add(new Image { Source = entity.Icon, Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) });
				row.Children.Add(new TextBlock { Text = entity.Text });
				_List.Items.Add(row);
			}
			if (_List.Items.Count > 0)
				_List.SelectedIndex = 0;

			_List.MouseLeftButtonUp += (s, e) => Pick();
			_List.MouseDoubleClick += (s, e) => Pick();
			PreviewKeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter)
				{
					Pick();
					e.Handled = true;
				}
				else if (e.Key == Key.Escape)
				{
					if (!_Closing)
						Close();
					e.Handled = true;
				}
			};
			Closing += (s, e) => _Closing = true;
			Deactivated += (s, e) => { if (!_Closing) Close(); };
			Loaded += (s, e) => _List.Focus();
			Content = _List;
		}

		void Pick()
		{
			_Result = (_List.SelectedItem as FrameworkElement)?.Tag as ISimpleSelectableEntity;
			if (_Result != null && !_Closing)
				Close();
		}

		/// <summary>
		/// Shows the list at the point and waits for the choice; null when none was picked.
		/// </summary>
		public static ISimpleSelectableEntity Show(Point position, IEnumerable<ISimpleSelectableEntity> entities)
		{
			var window = new EntitySelectionPopupWindow(position, entities ?? Enumerable.Empty<ISimpleSelectableEntity>());
			window.ShowDialog();
			return window._Result;
		}
	}
}
