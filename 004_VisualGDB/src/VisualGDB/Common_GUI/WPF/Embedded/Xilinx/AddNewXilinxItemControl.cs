using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.WPF.Dialogs;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

namespace VisualGDB.Common_GUI.WPF.Embedded.Xilinx
{
	/// <summary>
	/// The Add New Item dialog of a Vitis workspace: what to add (a platform, a domain, an
	/// application, a static library, or an application built outside the workspace) and where
	/// (the platform; for an outside application its ELF file and the domain it runs on). The item
	/// the command was given for picks the platform and system first.
	/// </summary>
	internal class AddNewXilinxItemControl : UserControl, IOKCancelControl<NewXilinxItemContext>, ITypedOKCancelController<NewXilinxItemContext>
	{
		readonly ParsedVitisWorkspace _Workspace;
		readonly string _System;
		readonly ComboBox _Type = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
		readonly ComboBox _Platform = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
		readonly ComboBox _Domain = new ComboBox { Margin = new Thickness(0, 0, 0, 8), DisplayMemberPath = nameof(ParsedVitisWorkspace.Domain.Name) };
		readonly TextBox _ELFFile = new TextBox { MinWidth = 300, Margin = new Thickness(0, 0, 8, 0) };
		readonly FrameworkElement[] _ExternalAppRows;

		static readonly (NewXilinxItemType Type, string Title)[] Types =
		{
			(NewXilinxItemType.Platform, "Platform"),
			(NewXilinxItemType.Domain, "Domain"),
			(NewXilinxItemType.App, "Application"),
			(NewXilinxItemType.StaticLibrary, "Static library"),
			(NewXilinxItemType.ExternalApp, "Externally built application (ELF file)"),
		};

		public AddNewXilinxItemControl(XilinxVitisProject project, IIdentifiable item)
		{
			_Workspace = project.ParsedWorkspace;
			var platforms = _Workspace?.Platforms ?? new System.Collections.Generic.List<ParsedVitisWorkspace.ParsedPlatform>();

			_Type.ItemsSource = Types.Select(t => t.Title).ToArray();
			_Type.SelectedIndex = item is ParsedVitisWorkspace.ParsedPlatform ? 1 : item is SystemNode ? 2 : 0;
			_Platform.ItemsSource = platforms.Select(p => p.Name).ToArray();
			_Platform.SelectionChanged += (s, e) => _Domain.ItemsSource = platforms.FirstOrDefault(p => p.Name == _Platform.SelectedItem as string)?.DomainGroups.SelectMany(g => g.Domains).ToArray();

			ParsedVitisWorkspace.ParsedPlatform selected = item as ParsedVitisWorkspace.ParsedPlatform;
			if (item is SystemNode system)
			{
				_System = system.SystemName;
				selected = _Workspace?.TryLookupPlatformForSystem(system.ParsedSystem);
			}
			_Platform.SelectedItem = (selected ?? platforms.FirstOrDefault())?.Name;

			var browse = new Button { Content = "...", Width = 30 };
			browse.Click += (s, e) =>
			{
				var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "ELF files|*.elf|All files|*.*" };
				if (dlg.ShowDialog() == true)
					_ELFFile.Text = dlg.FileName;
			};
			var fileRow = new DockPanel();
			DockPanel.SetDock(browse, Dock.Right);
			fileRow.Children.Add(browse);
			fileRow.Children.Add(_ELFFile);

			var elfLabel = new Label { Content = "ELF file:" };
			var domainLabel = new Label { Content = "Domain it runs on:" };
			_ExternalAppRows = new FrameworkElement[] { elfLabel, fileRow, domainLabel, _Domain };
			_Type.SelectionChanged += (s, e) => UpdateRows();

			var panel = new StackPanel { Margin = new Thickness(8) };
			panel.Children.Add(new Label { Content = "Item to add:" });
			panel.Children.Add(_Type);
			panel.Children.Add(new Label { Content = "Platform:" });
			panel.Children.Add(_Platform);
			foreach (var row in _ExternalAppRows)
				panel.Children.Add(row);
			Content = panel;
			UpdateRows();
		}

		NewXilinxItemType SelectedType => _Type.SelectedIndex < 0 ? NewXilinxItemType.Invalid : Types[_Type.SelectedIndex].Type;

		void UpdateRows()
		{
			foreach (var row in _ExternalAppRows)
				row.Visibility = SelectedType == NewXilinxItemType.ExternalApp ? Visibility.Visible : Visibility.Collapsed;
		}

		public Control WPFControl => this;

		public ITypedOKCancelController<NewXilinxItemContext> GetController() => this;

		public string WindowTitle => "Add New Item";

		/// <summary>
		/// Everything but a new platform needs a platform of the workspace; an outside application
		/// needs an existing ELF file and its domain. What is missing throws, which keeps the dialog
		/// open.
		/// </summary>
		public NewXilinxItemContext Finalize()
		{
			var result = new NewXilinxItemContext { Type = SelectedType, Platform = _Platform.SelectedItem as string, System = _System };
			if (result.Type == NewXilinxItemType.Invalid)
				throw new Exception("Please select the item to add");
			if (result.Type != NewXilinxItemType.Platform && result.Platform == null)
				throw new Exception("Please select a platform");
			if (result.Type == NewXilinxItemType.ExternalApp)
			{
				result.ELFFile = _ELFFile.Text.Trim();
				if (!File.Exists(result.ELFFile))
					throw new FileNotFoundException("Missing " + result.ELFFile);
				result.Domain = _Domain.SelectedItem as ParsedVitisWorkspace.Domain ?? throw new Exception("Please select the domain that the application runs on");
			}
			return result;
		}
	}
}
