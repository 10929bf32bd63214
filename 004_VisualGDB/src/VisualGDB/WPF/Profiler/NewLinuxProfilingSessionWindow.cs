using System;
using System.Windows;
using System.Windows.Controls;
using LanlaLix;

namespace VisualGDB.WPF.Profiler
{
	/// <summary>
	/// Sets up a profiling session of a Linux program (the profile command of a Linux project): the
	/// session's name (its report is named after it), how the program is run under Valgrind's
	/// callgrind (profiled without the debugger, debugged while profiled, or debugged with profiling
	/// prepared), the port of Valgrind's gdbserver that GDB connects to, how many callers are kept
	/// apart per function and extra Valgrind flags. It starts from the settings given (the project's
	/// last ones); Controller.Settings holds the accepted ones.
	/// </summary>
	public class NewLinuxProfilingSessionWindow : Window
	{
		public class ControllerImpl
		{
			/// <summary>
			/// The settings as the user accepted them (the ones given until OK is pressed).
			/// </summary>
			public LanlaLixSettings Settings { get; internal set; }
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		readonly TextBox _Name, _Port, _SeparateCallers, _ExtraFlags;
		readonly ComboBox _Mode;

		public NewLinuxProfilingSessionWindow(LanlaLixSettings settings)
		{
			Controller.Settings = settings;
			var linux = settings.Linux ?? new LanlaLixSettings.LinuxProfilingSettings { Mode = LinuxProfilingMode.DebugAndProfile };

			Title = "New Linux profiling session";
			Width = 500;
			SizeToContent = SizeToContent.Height;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			var grid = new Grid { Margin = new Thickness(10) };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			_Name = AddRow(grid, "Session name:", new TextBox { Text = settings.SessionName ?? "" });
			_Mode = AddRow(grid, "Run the program:", new ComboBox
			{
				ItemsSource = new[] { LinuxProfilingMode.DebugAndProfile, LinuxProfilingMode.ProfileWithoutDebugging, LinuxProfilingMode.DebugAndPrepareProfiling },
				SelectedItem = linux.Mode,
			});
			_Port = AddRow(grid, "Valgrind gdbserver port:", new TextBox { Text = linux.GDBPort > 0 ? linux.GDBPort.ToString() : "" });
			_SeparateCallers = AddRow(grid, "Separate callers (0: Valgrind's default):", new TextBox { Text = linux.SeparateCallers.ToString() });
			_ExtraFlags = AddRow(grid, "Extra Valgrind flags:", new TextBox { Text = linux.ExtraValgrindFlags ?? "" });

			Content = FormDialogLayout.Build(grid, (s, e) => Accept());
		}

		static T AddRow<T>(Grid grid, string caption, T control) where T : FrameworkElement
		{
			int row = grid.RowDefinitions.Count;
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
				if (!int.TryParse(_Port.Text.Trim(), out int port) || port < 1 || port > 65535)
					throw new Exception("Please specify the TCP port of Valgrind's gdbserver (1 to 65535)");
				if (!int.TryParse(_SeparateCallers.Text.Trim(), out int separateCallers) || separateCallers < 0)
					throw new Exception("The number of separate callers must be 0 or more");

				Controller.Settings = new LanlaLixSettings
				{
					SessionName = name,
					SessionFileDirectory = Controller.Settings?.SessionFileDirectory,
					Linux = new LanlaLixSettings.LinuxProfilingSettings
					{
						Mode = (LinuxProfilingMode)_Mode.SelectedItem,
						GDBPort = port,
						SeparateCallers = separateCallers,
						ExtraValgrindFlags = _ExtraFlags.Text.Trim(),
					},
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
