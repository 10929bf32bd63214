using System.Linq;
using System.Windows.Forms;
using VisualGDB.Wizard.Common;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// An advanced page of the classic embedded wizard (for projects that are debugged): the GDB
	/// commands that the project's debug settings run before the target is selected, after it is,
	/// and when the session ends (one per line).
	/// </summary>
	public class MSBuildCustomPropertiesPage : IWizardPage
	{
		readonly UserControl _Control = new UserControl();
		readonly TextBox _PreStartupCommands = CommandBox();
		readonly TextBox _StartupCommands = CommandBox();
		readonly TextBox _FinalizationCommands = CommandBox();

		public MSBuildCustomPropertiesPage()
		{
			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
			AddRow(table, "GDB commands before the target is selected:", _PreStartupCommands);
			AddRow(table, "GDB commands after the target is selected:", _StartupCommands);
			AddRow(table, "GDB commands when the session ends:", _FinalizationCommands);
			_Control.Controls.Add(table);
		}

		static TextBox CommandBox() => new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };

		static void AddRow(TableLayoutPanel table, string caption, TextBox box)
		{
			table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			table.Controls.Add(new Label { Text = caption, AutoSize = true });
			table.RowStyles.Add(new RowStyle(SizeType.Percent, 33));
			table.Controls.Add(box);
		}

		public string Title => "Custom GDB Commands";
		public Control PageControl => _Control;
		public bool Visible { get; set; } = true;
		public string ValidationError => null;

		public event WizardPageEventHandler LoadData;
		public event WizardPageEventHandler ExportData;

		public void OnLoadData() => LoadData?.Invoke(this);
		public void OnExportData() => ExportData?.Invoke(this);

		/// <summary>
		/// Stores the commands in the wizard's advanced settings; empty lines are dropped.
		/// </summary>
		public void SaveTo(ref CommonAdvancedSettings settings)
		{
			settings.GDBStartup = new GDBStartup
			{
				GDBPreStartupCommands = Lines(_PreStartupCommands),
				GDBStartupCommands = Lines(_StartupCommands),
				GDBFinalizationCommands = Lines(_FinalizationCommands),
			};
		}

		static string[] Lines(TextBox box) => box.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
	}
}
