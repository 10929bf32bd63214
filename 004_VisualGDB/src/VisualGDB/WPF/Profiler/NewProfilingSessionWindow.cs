using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LanlaLix;

namespace VisualGDB.WPF.Profiler
{
	/// <summary>
	/// Sets up a profiling session of an embedded program (the profile command of an embedded
	/// project): the session's name (its report is named after it). The profiler relocates the
	/// program's code, so on OK the program is checked for relocation records; a program built
	/// without them is handed to HandleNoRelocationsFound, and when that handler has dealt with it
	/// (true: the project is set up to keep them and must be built again) the dialog closes without
	/// starting a session. It starts from the settings given (the project's last ones);
	/// Controller.Settings holds the accepted ones.
	/// </summary>
	public class NewProfilingSessionWindow : Window
	{
		public class ControllerImpl
		{
			/// <summary>
			/// The settings as the user accepted them (the ones given until OK is pressed).
			/// </summary>
			public LanlaLixSettings Settings { get; internal set; }
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		/// <summary>
		/// Asked when the program has no relocation records; true ends the dialog.
		/// </summary>
		public event Func<bool> HandleNoRelocationsFound;

		readonly string _Executable;
		readonly TextBox _Name;

		public NewProfilingSessionWindow(LanlaLixSettings settings, string executable)
		{
			Controller.Settings = settings;
			_Executable = executable;

			Title = "New profiling session";
			Width = 500;
			SizeToContent = SizeToContent.Height;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			var grid = new Grid { Margin = new Thickness(10) };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			AddRow(grid, 0, "Program:", new TextBlock { Text = executable ?? "", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
			_Name = AddRow(grid, 1, "Session name:", new TextBox { Text = settings?.SessionName ?? "" });

			Content = FormDialogLayout.Build(grid, (s, e) => Accept());
		}

		static T AddRow<T>(Grid grid, int row, string caption, T control) where T : FrameworkElement
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			var label = new Label { Content = caption, VerticalAlignment = VerticalAlignment.Center };
			control.Margin = new Thickness(0, 2, 0, 2);
			Grid.SetRow(label, row);
			Grid.SetRow(control, row);
			Grid.SetColumn(control, 1);
			grid.Children.Add(label);
			grid.Children.Add(control);
			return control;
		}

		void Accept()
		{
			try
			{
				string name = _Name.Text.Trim();
				if (name == "")
					throw new Exception("Please specify the name of the profiling session");

				if (_Executable != null && File.Exists(_Executable) && new ElfFile(_Executable).CountSymbolRelocations().Count == 0)
				{
					if (HandleNoRelocationsFound?.Invoke() == true)
					{
						DialogResult = false;
						return;
					}
				}

				Controller.Settings = new LanlaLixSettings
				{
					SessionName = name,
					SessionFileDirectory = Controller.Settings?.SessionFileDirectory,
				};
			}
			catch (Exception ex)
			{
				Dialogs2.ReportException(ex);
				return;
			}

			DialogResult = true;
		}
	}
}
