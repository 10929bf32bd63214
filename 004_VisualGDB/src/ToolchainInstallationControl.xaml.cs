using System;
using System.Windows;
using System.Windows.Interop;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;

/// <summary>
/// The window that downloads and installs a toolchain package (ToolchainInstaller): the user
/// accepts the license, picks the folder and starts the installation; the window closes once the
/// toolchain is installed.
/// </summary>
public partial class ToolchainInstallationControl : Window
{
	readonly ToolchainInstaller _Installer;

	ToolchainInstallationControl(DownloadablePackageCatalog.ToolchainSummary package)
	{
		InitializeComponent();
		_Installer = new ToolchainInstaller(AppHost.GUIService, package);
		_Installer.InstallFailed += OnInstallationDone;
		DataContext = _Installer;
		Description.Text = "Install " + (package.PackageDescription ?? package.Target) + (package.PackageVersion != null ? " " + package.PackageVersion : "") + ".";
	}

	/// <summary>
	/// Shows the window over the owner (none: over the screen); true when the toolchain was
	/// installed.
	/// </summary>
	public static bool RunModal(System.Windows.Forms.IWin32Window owner, DownloadablePackageCatalog.ToolchainSummary package)
	{
		var window = new ToolchainInstallationControl(package);
		if (owner != null)
			new WindowInteropHelper(window).Owner = owner.Handle;
		return window.ShowDialog() == true;
	}

	void Install_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			_Installer.Install();
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// The installation task reports here when it ends: without an error the toolchain is installed.
	/// </summary>
	void OnInstallationDone(Exception error)
	{
		if (error == null)
			DialogResult = true;
		else if (!(error is OperationCanceledException))
			MessageBox.Show(this, error.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
	}

	void License_Click(object sender, RoutedEventArgs e) => _Installer.OpenLicenseUrl();

	void Cancel_Click(object sender, RoutedEventArgs e) => _Installer.InstallationTask?.Cancel();
}
