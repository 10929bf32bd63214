using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.GUI.WPF;
using GalleRio.GUI;
using VisualGDB;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The Code Coverage window: lists the gcov reports (.gcov files) that the coverage runs of the
	/// startup project left in its report directory, watching the directory while the window is
	/// loaded, and shows the report chosen (or opened through ShowReport) with its line coverage.
	/// </summary>
	public class CoverageReportsToolControl : UserControl, IToolWindowBase
	{
		/// <summary>
		/// The project whose reports the window lists (the startup project, when it has coverage).
		/// </summary>
		public interface IProjectWithReports
		{
			string Name { get; }
			IProjectInfo Project { get; }
			VisualGDBProjectSettings2 Settings { get; }

			/// <summary>
			/// Null when the project has no report directory (or it cannot be computed).
			/// </summary>
			string GetCoverageReportDirectory();
		}

		/// <summary>
		/// One report: a .gcov file, named by the source file it annotates.
		/// </summary>
		public class ReportEntry
		{
			public string Title { get; set; }
			public string FilePath { get; set; }

			public override string ToString() => Title;
		}

		/// <summary>
		/// A gcov report: each line is "count:line:source", where the count is "-" for a line
		/// without code and "#####" (or "=====") for a line that never ran.
		/// </summary>
		public class CoverageReport
		{
			public string Title { get; }
			public string Text { get; }
			public int ExecutableLines { get; }
			public int ExecutedLines { get; }

			public CoverageReport(string title, string text)
			{
				Title = title;
				Text = text;
				foreach (var line in text.Split('\n'))
				{
					int colon = line.IndexOf(':');
					if (colon <= 0)
						continue;
					string count = line.Substring(0, colon).Trim().TrimEnd('*');
					if (count == "-" || count.Length == 0)
						continue;
					ExecutableLines++;
					if (count != "#####" && count != "=====")
						ExecutedLines++;
				}
			}

			public string Summary => ExecutableLines == 0
				? Title + ": no executable lines"
				: string.Format("{0}: {1} of {2} lines executed ({3:0.#}%)", Title, ExecutedLines, ExecutableLines, ExecutedLines * 100.0 / ExecutableLines);
		}

		public class ControllerImpl : ObservableBase
		{
			IProjectWithReports _Project;
			CoverageReport _ActiveReport;
			string[] _LastListing = new string[0];

			public ObservableCollection<ReportEntry> Reports { get; } = new ObservableCollection<ReportEntry>();

			public IProjectWithReports Project
			{
				get => _Project;
				set
				{
					_Project = value;
					OnPropertyChanged(nameof(Project));
					RefreshReportList();
				}
			}

			public CoverageReport ActiveReport
			{
				get => _ActiveReport;
				private set
				{
					_ActiveReport = value;
					OnPropertyChanged(nameof(ActiveReport));
				}
			}

			/// <summary>
			/// Reads the report list again; the list is only rebuilt when the files changed, so a
			/// selection survives the periodic refresh.
			/// </summary>
			public void RefreshReportList()
			{
				string dir = _Project?.GetCoverageReportDirectory();
				string[] files = dir != null && Directory.Exists(dir)
					? Directory.GetFiles(dir, "*.gcov", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray()
					: new string[0];

				if (files.SequenceEqual(_LastListing))
					return;
				_LastListing = files;
				Reports.Clear();
				foreach (var file in files)
					Reports.Add(new ReportEntry { Title = Path.GetFileNameWithoutExtension(file), FilePath = file });
			}

			public void ShowReport(string title, string filePath)
			{
				ActiveReport = new CoverageReport(title, File.ReadAllText(filePath));
			}

			public void CloseActiveReport()
			{
				ActiveReport = null;
			}
		}

		const int RefreshPeriod = 500;

		readonly ListBox _ReportList;
		readonly TextBlock _Summary;
		readonly TextBox _ReportText;

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public CoverageReportsToolControl()
		{
			_ReportList = new ListBox { ItemsSource = Controller.Reports, MinWidth = 150 };
			_ReportList.SelectionChanged += (s, e) =>
			{
				if (_ReportList.SelectedItem is ReportEntry entry)
					ShowReport(entry.Title, entry.FilePath);
			};
			_Summary = new TextBlock { Margin = new Thickness(4) };
			_ReportText = new TextBox
			{
				IsReadOnly = true,
				FontFamily = new FontFamily("Consolas"),
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			};

			var report = new DockPanel();
			DockPanel.SetDock(_Summary, Dock.Top);
			report.Children.Add(_Summary);
			report.Children.Add(_ReportText);

			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			Grid.SetColumn(report, 1);
			grid.Children.Add(_ReportList);
			grid.Children.Add(report);
			Content = grid;

			Controller.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(ControllerImpl.ActiveReport))
				{
					_Summary.Text = Controller.ActiveReport?.Summary;
					_ReportText.Text = Controller.ActiveReport?.Text;
				}
			};
			// New reports appear while the window is loaded; the directory is listed again on each
			// tick.
			LifetimeBasedTimer.Set(this, RefreshPeriod, Controller.RefreshReportList);
		}

		/// <summary>
		/// Shows the reports of the project (the startup project, when it was loaded with coverage).
		/// </summary>
		public void Initialize(IProjectWithReports project)
		{
			Controller.Project = project;
		}

		public void ShowReport(string title, string filePath)
		{
			Controller.ShowReport(title, filePath);
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}
	}
}
