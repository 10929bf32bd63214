/*
 * Hosts one setting's editor under its title and rebuilds the layout whenever Text,
 * ExtendedControl or Collapsible changes. Rebuild first detaches the editor from the panel or
 * expander it sat in, then wraps it in a new Expander or a titled StackPanel.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF
{
	/// <summary>
	/// One setting on a page: its title (Text) above the control that edits it (ExtendedControl, a
	/// plain text box when none is given). A Collapsible editor folds the control under its title
	/// in an expander.
	/// </summary>
	public class BasicStringSettingEditor : UserControl
	{
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(BasicStringSettingEditor),
			new PropertyMetadata(null, (d, e) => ((BasicStringSettingEditor)d).Rebuild()));
		public static readonly DependencyProperty ExtendedControlProperty = DependencyProperty.Register(nameof(ExtendedControl), typeof(UIElement), typeof(BasicStringSettingEditor),
			new PropertyMetadata(null, (d, e) => ((BasicStringSettingEditor)d).Rebuild()));
		/// <summary>
		/// Defaults to true, so editors fold under an expander unless a page sets Collapsible to
		/// false.
		/// </summary>
		public static readonly DependencyProperty CollapsibleProperty = DependencyProperty.Register(nameof(Collapsible), typeof(bool), typeof(BasicStringSettingEditor),
			new PropertyMetadata(true, (d, e) => ((BasicStringSettingEditor)d).Rebuild()));

		public string Text
		{
			get => (string)GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		public UIElement ExtendedControl
		{
			get => (UIElement)GetValue(ExtendedControlProperty);
			set => SetValue(ExtendedControlProperty, value);
		}

		public bool Collapsible
		{
			get => (bool)GetValue(CollapsibleProperty);
			set => SetValue(CollapsibleProperty, value);
		}

		/// <summary>
		/// Kept for the control's lifetime, so text typed into it survives each rebuild.
		/// </summary>
		readonly TextBox _DefaultEditor = new TextBox();

		public BasicStringSettingEditor()
		{
			Rebuild();
		}

		void Rebuild()
		{
			// WPF gives an element one logical parent, so the editor leaves its previous Panel or
			// ContentControl before the new container adopts it; otherwise a second Rebuild would
			// throw.
			UIElement editor = ExtendedControl ?? _DefaultEditor;
			(LogicalTreeHelper.GetParent(editor) as Panel)?.Children.Remove(editor);
			(LogicalTreeHelper.GetParent(editor) as ContentControl)?.SetValue(ContentProperty, null);

			if (Collapsible)
				Content = new Expander { Header = Text, Content = editor, IsExpanded = true };
			else
			{
				var panel = new StackPanel();
				panel.Children.Add(new TextBlock { Text = Text, Margin = new Thickness(0, 0, 0, 3) });
				panel.Children.Add(editor);
				Content = panel;
			}
		}
	}
}
