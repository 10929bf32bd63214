using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The mbed OS checkout of a new mbed project, as the toolchain and platform page shows it: a
	/// folder that holds targets\targets.json. It may stay empty when the program has an mbed-os
	/// folder of its own (ProgramCheckout).
	/// </summary>
	public class MbedOSSelector : UserControl, ISimpleSDKSelector
	{
		readonly TextBox m_Directory = new TextBox { MinWidth = 300 };
		readonly ColumnDefinition m_NameColumn = new ColumnDefinition { Width = GridLength.Auto };
		string m_ProgramCheckout;
		string m_Error;

		public MbedOSSelector()
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add(m_NameColumn);
			grid.ColumnDefinitions.Add(new ColumnDefinition());
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			var label = new TextBlock { Text = "Shared mbed OS checkout:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
			var browse = new Button { Content = "...", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(6, 0, 6, 0) };
			browse.Click += (s, e) =>
			{
				string folder = AppHost.GUIService.CommonDialogs.ShowOpenFolderDialog("Select the mbed OS checkout", m_Directory.Text);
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
				CheckoutChanged?.Invoke(this, EventArgs.Empty);
			};
			UpdateError();
		}

		public string SettingNameColumnGroup
		{
			get => m_NameColumn.SharedSizeGroup;
			set => m_NameColumn.SharedSizeGroup = value;
		}

		/// <summary>
		/// The mbed-os folder of the imported program; null for a new program.
		/// </summary>
		public string ProgramCheckout
		{
			get => m_ProgramCheckout;
			set { m_ProgramCheckout = value; UpdateError(); CheckoutChanged?.Invoke(this, EventArgs.Empty); }
		}

		/// <summary>
		/// The shared checkout entered; null when the field is empty.
		/// </summary>
		public string SharedCheckout => string.IsNullOrWhiteSpace(m_Directory.Text) ? null : m_Directory.Text.Trim();

		public event EventHandler CheckoutChanged;

		public string Error => m_Error;

		public event EventHandler ErrorChanged;

		/// <summary>
		/// The checkout does not depend on the toolchain.
		/// </summary>
		public void OnToolchainChanged(ManagedToolchain toolchain)
		{
		}

		static bool IsCheckout(string dir) => dir != null && File.Exists(Path.Combine(dir, "targets", "targets.json"));

		void UpdateError()
		{
			string error = null;
			if (SharedCheckout != null)
			{
				if (!IsCheckout(SharedCheckout))
					error = "No mbed OS checkout (targets\\targets.json) in " + SharedCheckout;
			}
			else if (!IsCheckout(m_ProgramCheckout))
				error = "Please select the mbed OS checkout to build the project with.";

			if (error == m_Error)
				return;
			m_Error = error;
			ErrorChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
