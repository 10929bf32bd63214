using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

/// <summary>
/// Asks before a source folder is added to a component's build (its component.mk's source
/// directories): every source file in the folder is then built, so the window lists those that
/// were not among the files being added (the DataContext, an array of paths). OK accepts them
/// (dialog result true); Cancel leaves the component unchanged.
/// </summary>
internal class AddSideEffectsWindow : Window
{
	public AddSideEffectsWindow()
	{
		Title = "Other files will be added";
		Width = 600;
		Height = 350;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var list = new ListView();
		list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding());

		var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 75 };
		ok.Click += (s, e) => DialogResult = true;

		var panel = ListDialogLayout.Build(list, ok);
		var text = new TextBlock { Text = "The build will also compile the following files from the same directories:", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 5) };
		DockPanel.SetDock(text, Dock.Top);
		panel.Children.Insert(0, text);
		Content = panel;
	}
}
