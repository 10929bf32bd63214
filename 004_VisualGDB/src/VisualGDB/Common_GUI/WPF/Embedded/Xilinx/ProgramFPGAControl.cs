using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.WPF.Dialogs;

namespace VisualGDB.Common_GUI.WPF.Embedded.Xilinx
{
	/// <summary>
	/// The Program FPGA dialog's content: the bitstream file to load, with a browse button. OK
	/// programs it through the project's XSCT and keeps the file in the project settings.
	/// </summary>
	internal class ProgramFPGAControl : UserControl, IOKCancelControl<EmptyResult>, ITypedOKCancelController<EmptyResult>
	{
		readonly XilinxVitisProject _Project;
		readonly TextBox _BitstreamFile = new TextBox { MinWidth = 400, Margin = new Thickness(0, 0, 8, 0) };

		public ProgramFPGAControl(XilinxVitisProject project, string bitstreamFile)
		{
			_Project = project;
			_BitstreamFile.Text = bitstreamFile ?? "";

			var browse = new Button { Content = "...", Width = 30 };
			browse.Click += (s, e) =>
			{
				var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Bitstream files|*.bit|All files|*.*", FileName = _BitstreamFile.Text };
				if (dlg.ShowDialog() == true)
					_BitstreamFile.Text = dlg.FileName;
			};

			var row = new DockPanel();
			DockPanel.SetDock(browse, Dock.Right);
			row.Children.Add(browse);
			row.Children.Add(_BitstreamFile);

			var panel = new StackPanel { Margin = new Thickness(8) };
			panel.Children.Add(new Label { Content = "FPGA bitstream file:" });
			panel.Children.Add(row);
			Content = panel;
		}

		public Control WPFControl => this;

		public ITypedOKCancelController<EmptyResult> GetController() => this;

		public string WindowTitle => "Program FPGA";

		/// <summary>
		/// A missing file throws, which keeps the dialog open.
		/// </summary>
		public EmptyResult Finalize()
		{
			string file = _BitstreamFile.Text.Trim();
			if (!File.Exists(file))
				throw new FileNotFoundException("Missing " + file);
			_Project.ProgramBitstream(file, true);
			return new EmptyResult();
		}
	}
}
