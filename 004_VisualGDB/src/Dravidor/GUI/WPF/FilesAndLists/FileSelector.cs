using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	/// <summary>
	/// A text box with a file path and a browse button. The browse dialog comes from the
	/// file-system accessor in the resources (the local disk when there is none). MapPath lets the
	/// owner rewrite the path on its way from the text box to the dialog and back.
	/// </summary>
	public class FileSelector : PathSelectorBase
	{
		public static readonly DependencyProperty FilePathProperty = DependencyProperty.Register(nameof(FilePath), typeof(string), typeof(FileSelector),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public string FilePath
		{
			get => (string)GetValue(FilePathProperty);
			set => SetValue(FilePathProperty, value);
		}

		public FileSelector() : base(nameof(FilePath)) { }

		protected override void Browse()
		{
			var accessor = TryFindResource(ModelTransformerKeys.DefaultFSAccessor) as IFSAccessor ?? LocalFSAccessor.Instance;
			var request = new Portable.Services.FileBrowseRequest(Portable.Services.FileDialogType.Open, "Select a file", "All files|*.*") { InitialValue = Map(FilePath, PathMapDirection.TextBoxToBrowse) };
			string result = accessor.BrowseFile(request);
			if (result != null)
				FilePath = Map(result, PathMapDirection.BrowseToTextBox);
		}
	}

	/// <summary>
	/// The layout and path mapping that FileSelector and FolderSelector share: a text box bound to
	/// the path property and a browse button that calls Browse.
	/// </summary>
	public abstract class PathSelectorBase : UserControl
	{
		public event EventHandler<MapPathEventArgs> MapPath;

		protected PathSelectorBase(string pathProperty)
		{
			var text = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
			text.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(pathProperty) { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
			var browse = new Button { Content = "...", MinWidth = 25, Margin = new Thickness(3, 0, 0, 0) };
			browse.Click += (s, e) => Browse();
			DockPanel.SetDock(browse, Dock.Right);
			var panel = new DockPanel();
			panel.Children.Add(browse);
			panel.Children.Add(text);
			Content = panel;
		}

		protected string Map(string path, PathMapDirection direction)
		{
			var args = new MapPathEventArgs { Path = path, Direction = direction };
			MapPath?.Invoke(this, args);
			return args.Path;
		}

		protected abstract void Browse();
	}
}
