using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// The outdated Arduino packages (older versions of installed platforms and tools that a newer
/// version supersedes), each with a check box; Delete removes the folders of the checked ones.
/// The dialog result is true when a package was deleted, so the caller reloads the code model.
/// </summary>
internal class ArduinoPackageCleanupWindow : Window
{
	class PackageRow
	{
		public ArduinoPackageProvider.OutdatedPackage Package { get; set; }
		public bool Delete { get; set; }
		public string NameAndVersion => Package.NameAndVersion;
		public string Location => Package.Location;
		public string SupersededHint => Package.SupersededHint;
	}

	readonly PackageRow[] _Rows;

	public ArduinoPackageCleanupWindow(ArduinoPackageProvider.OutdatedPackage[] outdatedPackages)
	{
		_Rows = outdatedPackages.Select(p => new PackageRow { Package = p, Delete = true }).ToArray();

		Title = "Clean up outdated Arduino packages";
		Width = 800;
		Height = 450;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var view = new GridView();
		var check = new FrameworkElementFactory(typeof(CheckBox));
		check.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding(nameof(PackageRow.Delete)));
		view.Columns.Add(new GridViewColumn { Header = "Delete", Width = 50, CellTemplate = new DataTemplate { VisualTree = check } });
		view.Columns.Add(new GridViewColumn { Header = "Package", Width = 200, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(PackageRow.NameAndVersion)) });
		view.Columns.Add(new GridViewColumn { Header = "Location", Width = 300, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(PackageRow.Location)) });
		view.Columns.Add(new GridViewColumn { Header = "Newer version", Width = 220, DisplayMemberBinding = new System.Windows.Data.Binding(nameof(PackageRow.SupersededHint)) });
		var list = new ListView { View = view, ItemsSource = _Rows };

		var delete = new Button { Content = "Delete selected", IsDefault = true, MinWidth = 100 };
		delete.Click += (s, e) => DeleteSelected();
		Content = ListDialogLayout.Build(list, delete);
	}

	/// <summary>
	/// Deletes the folders of the checked packages; a folder that cannot be deleted is reported
	/// and the others are still deleted.
	/// </summary>
	void DeleteSelected()
	{
		bool deleted = false;
		foreach (var row in _Rows.Where(r => r.Delete))
		{
			try
			{
				if (Directory.Exists(row.Location))
					Directory.Delete(row.Location, true);
				deleted = true;
			}
			catch (Exception ex)
			{
				Dialogs2.ReportException(ex);
			}
		}

		DialogResult = deleted;
	}
}
