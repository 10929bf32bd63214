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
	public class FolderSelector : PathSelectorBase
	{
		public static readonly DependencyProperty FolderPathProperty = DependencyProperty.Register(nameof(FolderPath), typeof(string), typeof(FolderSelector),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public string FolderPath
		{
			get => (string)GetValue(FolderPathProperty);
			set => SetValue(FolderPathProperty, value);
		}

		public FolderSelector() : base(nameof(FolderPath)) { }

		protected override void Browse()
		{
			var accessor = TryFindResource(ModelTransformerKeys.DefaultFSAccessor) as IFSAccessor ?? LocalFSAccessor.Instance;
			var request = new FolderBrowseRequest(this, "Select a folder") { InitialValue = Map(FolderPath, PathMapDirection.TextBoxToBrowse), ShowNewFolderButton = true };
			string result = accessor.BrowseFolder(request);
			if (result != null)
				FolderPath = Map(result, PathMapDirection.BrowseToTextBox);
		}
	}
}
