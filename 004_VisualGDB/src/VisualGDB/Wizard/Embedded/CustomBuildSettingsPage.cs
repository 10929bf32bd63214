using System;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Wizard.Common;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// An advanced page of the classic embedded wizard: the include directories that IntelliSense
	/// uses besides the project's own (one per line), and whether the toolchain's own include
	/// directories are fetched again when the project is made.
	/// </summary>
	public class CustomBuildSettingsPage : IWizardPage
	{
		readonly UserControl _Control = new UserControl();
		readonly TextBox _IncludeDirectories = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
		readonly CheckBox _RefetchIncludeDirs = new CheckBox { Text = "Fetch the toolchain's include directories again", Checked = true, Dock = DockStyle.Bottom, AutoSize = true };

		public CustomBuildSettingsPage()
		{
			_Control.Controls.Add(_IncludeDirectories);
			_Control.Controls.Add(new Label { Text = "Additional include directories for IntelliSense (one per line):", Dock = DockStyle.Top, AutoSize = true });
			_Control.Controls.Add(_RefetchIncludeDirs);
		}

		public string Title => "Custom Build Settings";
		public Control PageControl => _Control;
		public bool Visible { get; set; } = true;
		public string ValidationError => null;

		public event WizardPageEventHandler LoadData;
		public event WizardPageEventHandler ExportData;

		public void OnLoadData() => LoadData?.Invoke(this);
		public void OnExportData() => ExportData?.Invoke(this);

		/// <summary>
		/// Stores the page's choices in the wizard's advanced settings; empty lines are dropped.
		/// </summary>
		public void SaveTo(ref CommonAdvancedSettings settings)
		{
			settings.ImportedIncludeDirectories = _IncludeDirectories.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
			settings.RefetchIncludeDirs = _RefetchIncludeDirs.Checked;
		}
	}
}
