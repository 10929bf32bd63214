using System;
using System.Windows;
using BSPEngine;
using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.GUI.WPF
{
	/// <summary>
	/// Lists the packages (toolchains, BSPs, debug and framework packages) that can be installed
	/// or updated, filtered by kind; for toolchains, by toolchain type.
	/// </summary>
	public partial class PackageManagerWindow : Window
	{
		public FixedPackageFilter Filter { get; set; }
		public ToolchainType ToolchainType { get; }

		/// <summary>
		/// The package catalog (the installed packages and the online list) is not in this build;
		/// the window says so instead of showing an empty list as if nothing were there.
		/// </summary>
		public string Status => "The package catalog is not available in this build, so no packages can be listed or installed here.";

		public PackageManagerWindow(Window owner, FixedPackageFilter filter, ToolchainType toolchainType)
		{
			Owner = owner;
			Filter = filter;
			ToolchainType = toolchainType;
			DataContext = this;
			InitializeComponent();
			FilterBox.ItemsSource = Enum.GetValues(typeof(FixedPackageFilter));
		}
	}
}
