using System;
using System.Windows;
using System.Windows.Controls;
using LanlaLix;

namespace VisualGDB.WPF.Profiler
{
	/// <summary>
	/// Sets up a profiling session of an embedded program (the profile command of an embedded
	/// project): the session's name (its report is named after it) and, shown, the folder that the
	/// report goes to. It starts from the settings given (the project's last embedded ones, or none);
	/// Controller.Settings holds the accepted ones. HandleNoRelocationsFound is asked when the
	/// program lacks the relocation records that instrumenting it needs (ReportNoRelocations, the
	/// profiler's check of the executable); a true answer means the project was changed and must be
	/// built again, so the dialog closes without starting a session.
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
		/// The program has no relocation records; true when the handler changed the project so that
		/// it must be built again.
		/// </summary>
		public event Func<bool> HandleNoRelocationsFound;

		readonly string _SessionDirectory;
		readonly TextBox _Name;

		public NewProfilingSessionWindow(LanlaLixSettings settings, string sessionDirectory)
		{
			Controller.Settings = settings;
			_SessionDirectory = sessionDirectory;

			Title = "New profiling session";
			Width = 500;
			SizeToContent = SizeToContent.Height;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			var grid = new Grid { Margin = new Thickness(10) };
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			_Name = AddRow(grid, "Session name:", new TextBox { Text = settings?.SessionName ?? ("Profiling session " + DateTime.Now.ToString("yyyy-MM-dd HH-mm")) });
			AddRow(grid, "Reports folder:", new TextBlock { Text = sessionDirectory ?? "", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });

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

		/// <summary>
		/// The profiler found no relocation records in the program: the handler may change the
		/// project (it must be built again then, and the dialog closes as cancelled). True when it
		/// did.
		/// </summary>
		public bool ReportNoRelocations()
		{
			if (HandleNoRelocationsFound?.Invoke() != true)
				return false;
			DialogResult = false;
			return true;
		}

		void Accept()
		{
			try
			{
				string name = _Name.Text.Trim();
				if (name == "")
					throw new Exception("Please specify the name of the profiling session");

				Controller.Settings = new LanlaLixSettings
				{
					SessionName = name,
					SessionFileDirectory = _SessionDirectory ?? Controller.Settings?.SessionFileDirectory,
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
