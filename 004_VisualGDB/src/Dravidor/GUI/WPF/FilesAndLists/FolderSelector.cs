using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// A text box with a folder path and a browse button, the folder counterpart of FileSelector:
	/// the folder dialog comes from the file-system accessor in the resources (the local disk when
	/// there is none), and MapPath lets the owner rewrite the path on its way between the text box
	/// and the dialog.
	/// </summary>
	public class FolderSelector : UserControl
	{
		public static readonly DependencyProperty FolderPathProperty = DependencyProperty.Register(nameof(FolderPath), typeof(string), typeof(FolderSelector),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public string FolderPath
		{
			get => (string)GetValue(FolderPathProperty);
			set => SetValue(FolderPathProperty, value);
		}

		public event EventHandler<MapPathEventArgs> MapPath;

		public FolderSelector()
		{
			var text = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
			text.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(FolderPath)) { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
			var browse = new Button { Content = "...", MinWidth = 25, Margin = new Thickness(3, 0, 0, 0) };
			browse.Click += Browse_Click;
			DockPanel.SetDock(browse, Dock.Right);
			var panel = new DockPanel();
			panel.Children.Add(browse);
			panel.Children.Add(text);
			Content = panel;
		}

		string Map(string path, PathMapDirection direction)
		{
			var args = new MapPathEventArgs { Path = path, Direction = direction };
			MapPath?.Invoke(this, args);
			return args.Path;
		}

		void Browse_Click(object sender, RoutedEventArgs e)
		{
			var accessor = TryFindResource(ModelTransformerKeys.DefaultFSAccessor) as IFSAccessor ?? LocalFSAccessor.Instance;
			var request = new FolderBrowseRequest(this, "Select a folder") { InitialValue = Map(FolderPath, PathMapDirection.TextBoxToBrowse), ShowNewFolderButton = true };
			string result = accessor.BrowseFolder(request);
			if (result != null)
				FolderPath = Map(result, PathMapDirection.BrowseToTextBox);
		}
	}
}
