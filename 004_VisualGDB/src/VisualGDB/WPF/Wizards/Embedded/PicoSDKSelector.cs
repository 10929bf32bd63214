using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The Pico SDK of a new project, as the toolchain and platform page shows it: the SDKs that
	/// come with the Pico SDK toolchain and the checkouts recorded in PicoSDKs.xml
	/// (PicoSdkManager.GetSdkItems); the newest version is selected first.
	/// </summary>
	internal class PicoSDKSelector : UserControl, ISimpleSDKSelector
	{
		readonly ComboBox m_SDKs = new ComboBox { MinWidth = 200 };
		readonly ColumnDefinition m_NameColumn = new ColumnDefinition { Width = GridLength.Auto };
		string m_Error;

		public PicoSDKSelector()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(m_NameColumn);
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			var label = new TextBlock { Text = "Pico SDK:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
			Grid.SetColumn(m_SDKs, 1);
			grid.Children.Add(label);
			grid.Children.Add(m_SDKs);
			Content = grid;

			m_SDKs.SelectionChanged += (s, e) =>
			{
				UpdateError();
				SDKChanged?.Invoke(this, EventArgs.Empty);
			};
			UpdateError();
		}

		/// <summary>
		/// The shared size group of the label column, so that the label lines up with the other
		/// settings of the page.
		/// </summary>
		public string SettingNameColumnGroup
		{
			get => m_NameColumn.SharedSizeGroup;
			set => m_NameColumn.SharedSizeGroup = value;
		}

		public PicoSdkManager.SDKItem SelectedSDK => m_SDKs.SelectedItem as PicoSdkManager.SDKItem;

		public event EventHandler SDKChanged;

		public string Error => m_Error;

		public event EventHandler ErrorChanged;

		/// <summary>
		/// The SDKs do not depend on the toolchain (the page builds with the SDK's own CMake
		/// setup), so the list is read again and the selection kept where it is still listed.
		/// </summary>
		public void OnToolchainChanged(ManagedToolchain toolchain)
		{
			var previous = SelectedSDK;
			var items = PicoSdkManager.GetSdkItems(false).OrderByDescending(i => i.Version, new VersionComparer(false)).ToArray();
			m_SDKs.ItemsSource = items;
			m_SDKs.SelectedItem = items.FirstOrDefault(i => previous != null && i.Directory == previous.Directory) ?? items.FirstOrDefault();
		}

		void UpdateError()
		{
			string error = SelectedSDK == null ? "Please select a Pico SDK. Install one with the Pico SDK manager first." : null;
			if (error == m_Error)
				return;
			m_Error = error;
			ErrorChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
