using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The WICED SDK of a new WICED project, as the toolchain and platform page shows it: a folder
	/// that holds the SDK's apps and platforms folders.
	/// </summary>
	public class WicedSDKSelector : UserControl, ISimpleSDKSelector
	{
		readonly TextBox m_Directory = new TextBox { MinWidth = 300 };
		readonly ColumnDefinition m_NameColumn = new ColumnDefinition { Width = GridLength.Auto };
		string m_Error;

		public WicedSDKSelector()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(m_NameColumn);
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			var label = new TextBlock { Text = "WICED SDK:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
			var browse = new Button { Content = "...", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0) };
			browse.Click += (s, e) =>
			{
				string folder = AppHost.GUIService.CommonDialogs.ShowOpenFolderDialog("Select the WICED SDK", m_Directory.Text);
				if (folder != null)
					m_Directory.Text = folder;
			};
			Grid.SetColumn(m_Directory, 1);
			Grid.SetColumn(browse, 2);
			grid.Children.Add(label);
			grid.Children.Add(m_Directory);
			grid.Children.Add(browse);
			Content = grid;

			m_Directory.TextChanged += (s, e) =>
			{
				UpdateError();
				SDKChanged?.Invoke(this, EventArgs.Empty);
			};
			UpdateError();
		}

		public string SettingNameColumnGroup
		{
			get => m_NameColumn.SharedSizeGroup;
			set => m_NameColumn.SharedSizeGroup = value;
		}

		/// <summary>
		/// The SDK folder entered; null when the field is empty.
		/// </summary>
		public string SDKDirectory => string.IsNullOrWhiteSpace(m_Directory.Text) ? null : m_Directory.Text.Trim();

		public event EventHandler SDKChanged;

		public string Error => m_Error;

		public event EventHandler ErrorChanged;

		/// <summary>
		/// The SDK does not depend on the toolchain.
		/// </summary>
		public void OnToolchainChanged(ManagedToolchain toolchain)
		{
		}

		void UpdateError()
		{
			string error = null;
			if (SDKDirectory == null)
				error = "Please select the WICED SDK to build the project in.";
			else if (!Directory.Exists(Path.Combine(SDKDirectory, "apps")) || !Directory.Exists(Path.Combine(SDKDirectory, "platforms")))
				error = "No WICED SDK (apps and platforms folders) in " + SDKDirectory;

			if (error == m_Error)
				return;
			m_Error = error;
			ErrorChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
