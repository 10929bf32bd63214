/*
 * Hosts a PackageListModel as the window's DataContext, loads the catalog once the window is
 * shown, and turns each button into one model call on the selected row. Every model call goes
 * through Run, which ignores cancellation and shows any other failure in a message box titled like
 * the window. Toolchains are installed through a separate modal control followed by a rescan;
 * other packages are installed through the model itself.
 */
using System;
using System.Windows;
using BSPEngine;
using VisualGDB.Backend.Packages;
using VisualGDB.Backend.Packages.DownloadablePackageCatalog;
using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.GUI.WPF
{
	/// <summary>
	/// Lists the packages (toolchains, BSPs, debug and framework packages) of the package catalog
	/// with what is installed, filtered by kind and, for toolchains, by toolchain type; installs,
	/// updates and removes them (PackageListModel).
	/// </summary>
	public partial class PackageManagerWindow : Window
	{
		readonly PackageListModel m_Model;

		public PackageManagerWindow(Window owner, FixedPackageFilter filter, ToolchainType toolchainType)
		{
			Owner = owner;
			m_Model = new PackageListModel(filter, toolchainType);
			DataContext = m_Model;
			InitializeComponent();
			// The first load passes false to Reload; the Refresh button passes true.
			Loaded += (s, e) => Run(() => m_Model.Reload(false));
		}

		PackageListModel.CatalogPackageItem Selected => m_Model.Packages.SelectedItem as PackageListModel.CatalogPackageItem;

		void Run(Action action)
		{
			// An OperationCanceledException ends the action with no message, so a cancelled
			// download or install is not shown as an error.
			try
			{
				action();
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		void Install_Click(object sender, RoutedEventArgs e)
		{
			var item = Selected;
			// A toolchain is not installed by m_Model.Install: its installer runs modally, and the
			// list is rescanned only when that installer returns true.
			if (item?.Summary is ToolchainSummary toolchain)
				Run(() =>
				{
					if (ToolchainInstallationControl.RunModal(null, toolchain))
						m_Model.Rescan();
				});
			else if (item != null)
				Run(() => m_Model.Install(item));
		}

		void Update_Click(object sender, RoutedEventArgs e)
		{
			var item = Selected;
			// Nothing happens for a row without an UpdateVersion.
			if (item?.UpdateVersion != null)
				Run(() => m_Model.Update(item));
		}

		void Remove_Click(object sender, RoutedEventArgs e)
		{
			var item = Selected;
			// The && keeps the question from being asked, and Remove from being called, unless
			// CanRemove accepts the item; Remove then runs only on Yes.
			if (m_Model.CanRemove(item) && MessageBox.Show(this, "Remove " + item.Title + " from " + item.Location + "?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
				Run(() => m_Model.Remove(item));
		}

		void InstallFromFile_Click(object sender, RoutedEventArgs e)
		{
			// The kinds follow the order of the filter entries. FilterIndex counts from 1, so
			// picking "Debug packages" (index 2) gives kinds[1], EmbeddedDebug.
			var kinds = new[] { PackageInstaller.PackageKind.Bsp, PackageInstaller.PackageKind.EmbeddedDebug, PackageInstaller.PackageKind.EmbeddedFramework };
			var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "BSP packages|*.vgdbxbsp|Debug packages|*.vgdbxedp|Framework packages|*.vgdbxefp" };
			if (dlg.ShowDialog(this) == true)
				Run(() => m_Model.InstallFromFile(dlg.FileName, kinds[dlg.FilterIndex - 1]));
		}

		void Refresh_Click(object sender, RoutedEventArgs e) => Run(() => m_Model.Reload(true));
	}
}
