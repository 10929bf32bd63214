using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.WPF.Embedded;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The ESP-IDF checkout of a new project, as the toolchain and platform page shows it: the
	/// checkouts of the selected toolchain (IDFCheckoutDatabase.LoadCheckouts: the Espressif tools'
	/// checkout folder for their toolchain, else the toolchain's own list) whose folder exists; the
	/// newest version is selected first.
	/// </summary>
	public class IDFCheckoutSelector : UserControl, ISimpleSDKSelector
	{
		readonly ComboBox m_Checkouts = new ComboBox { MinWidth = 200 };
		readonly ColumnDefinition m_NameColumn = new ColumnDefinition { Width = GridLength.Auto };
		EspressifToolchainInfo m_Toolchain;
		string m_Error;

		public IDFCheckoutSelector()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(m_NameColumn);
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			var label = new TextBlock { Text = "ESP-IDF checkout:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
			Grid.SetColumn(m_Checkouts, 1);
			grid.Children.Add(label);
			grid.Children.Add(m_Checkouts);
			Content = grid;

			m_Checkouts.SelectionChanged += (s, e) =>
			{
				UpdateError();
				CheckoutChanged?.Invoke(this, EventArgs.Empty);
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

		public IDFCheckoutDatabase.IDFCheckout SelectedCheckout => m_Checkouts.SelectedItem as IDFCheckoutDatabase.IDFCheckout;

		/// <summary>
		/// The folder of the selected checkout; null when none is selected.
		/// </summary>
		public string CheckoutDirectory => SelectedCheckout == null ? null : m_Toolchain.GetCheckoutDirectory(SelectedCheckout);

		public event EventHandler CheckoutChanged;

		public string Error => m_Error;

		public event EventHandler ErrorChanged;

		public void OnToolchainChanged(ManagedToolchain toolchain)
		{
			m_Toolchain = EspressifToolchainInfo.FromToolchain(toolchain);
			IDFCheckoutDatabase.IDFCheckout[] checkouts = new IDFCheckoutDatabase.IDFCheckout[0];
			if (toolchain != null && m_Toolchain.VisualGDBUserDataDirectory != null)
				checkouts = (IDFCheckoutDatabase.LoadCheckouts(m_Toolchain.ToolchainDir, m_Toolchain.IsConsolidated, IDFCheckoutDatabase.SDKType.ESPIDF) ?? checkouts)
					.Where(c => c.Subdirectory != null && Directory.Exists(m_Toolchain.GetCheckoutDirectory(c)))
					.OrderByDescending(c => c.Version, new VersionComparer(false))
					.ToArray();

			m_Checkouts.ItemsSource = checkouts;
			m_Checkouts.SelectedItem = checkouts.FirstOrDefault();
		}

		void UpdateError()
		{
			string error = SelectedCheckout == null ? "Please select an ESP-IDF checkout. Check one out with the Espressif tools first." : null;
			if (error == m_Error)
				return;
			m_Error = error;
			ErrorChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
