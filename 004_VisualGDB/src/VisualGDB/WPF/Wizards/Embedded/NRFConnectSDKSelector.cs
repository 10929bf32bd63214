using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The nRF Connect SDK version of a new project, as the toolchain and platform page shows it:
	/// with the toolchain that came with an SDK (ToolchainList.SdkToolchain), the SDKs nrfutil
	/// installed; with any other toolchain, the versions checked out under the NRFConnect checkout
	/// root. A project directory inside one of them selects that version, else the newest is
	/// selected.
	/// </summary>
	public class NRFConnectSDKSelector : UserControl, ISimpleSDKSelector
	{
		readonly ComboBox m_Versions = new ComboBox { MinWidth = 200 };
		readonly ColumnDefinition m_NameColumn = new ColumnDefinition { Width = GridLength.Auto };
		string m_Error;

		public NRFConnectSDKSelector()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(m_NameColumn);
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			var label = new TextBlock { Text = "NRFConnect SDK:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
			Grid.SetColumn(m_Versions, 1);
			grid.Children.Add(label);
			grid.Children.Add(m_Versions);
			Content = grid;

			m_Versions.SelectionChanged += (s, e) =>
			{
				UpdateError();
				SDKVersionChanged?.Invoke(this, EventArgs.Empty);
			};
			UpdateError();
		}

		/// <summary>
		/// The directory the project is created or imported in.
		/// </summary>
		public string ProjectDirectoryHint { get; set; }

		/// <summary>
		/// The shared size group of the label column, so that the label lines up with the other
		/// settings of the page.
		/// </summary>
		public string SettingNameColumnGroup
		{
			get => m_NameColumn.SharedSizeGroup;
			set => m_NameColumn.SharedSizeGroup = value;
		}

		public string SDKVersion => m_Versions.SelectedItem as string;

		public event EventHandler SDKVersionChanged;

		public string Error => m_Error;

		public event EventHandler ErrorChanged;

		public void OnToolchainChanged(ManagedToolchain toolchain)
		{
			string root = toolchain is ToolchainList.SdkToolchain ? NrfConnectManager.DefaultInstallDirectory : AppHost.ActionRunner.Settings.Embedded.Other.NRFConnectCheckoutDirectory;
			string[] versions = new string[0];
			if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
			{
				versions = Directory.GetDirectories(root)
					.Where(d => File.Exists(Path.Combine(d, @"zephyr\VERSION")))
					.Select(Path.GetFileName)
					.OrderByDescending(v => v, new VersionComparer(false))
					.ToArray();
			}

			string hinted = null;
			if (!string.IsNullOrEmpty(root) && !string.IsNullOrEmpty(ProjectDirectoryHint))
				hinted = versions.FirstOrDefault(v => IsUnder(ProjectDirectoryHint, Path.Combine(root, v)));

			m_Versions.ItemsSource = versions;
			m_Versions.SelectedItem = hinted ?? versions.FirstOrDefault();
		}

		static bool IsUnder(string path, string directory)
		{
			string fullPath = NativePath.GetFullPathOrNull(path);
			string fullDirectory = NativePath.GetFullPathOrNull(directory)?.TrimEnd('\\', '/');
			if (fullPath == null || fullDirectory == null)
				return false;
			return NativePath.ArePathsEqual(fullPath, fullDirectory) || fullPath.StartsWith(fullDirectory + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase);
		}

		void UpdateError()
		{
			string error = SDKVersion == null ? "Please select an NRFConnect SDK. Install one with nrfutil or check it out with west first." : null;
			if (error == m_Error)
				return;
			m_Error = error;
			ErrorChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
