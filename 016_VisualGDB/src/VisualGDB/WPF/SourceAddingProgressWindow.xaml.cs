using System.Windows;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Shown by VsProjectEditContext while it adds a large batch of files to a VC++ project: how many
	/// of the counted steps are done and the file being added. Its DataContext is the adder's
	/// ProgressContext; the adder closes the window when it is done.
	/// </summary>
	public partial class SourceAddingProgressWindow : Window
	{
		public SourceAddingProgressWindow()
		{
			InitializeComponent();
		}

		public class ProgressContext : ObservableBase
		{
			int _Progress, _Maximum;
			string _CurrentFileName;

			/// <summary>
			/// The steps done so far (a dry run counts them all, giving the Maximum of the real run).
			/// </summary>
			public int Progress
			{
				get => _Progress;
				set
				{
					_Progress = value;
					OnPropertyChanged();
				}
			}

			public int Maximum
			{
				get => _Maximum;
				set
				{
					_Maximum = value;
					OnPropertyChanged();
				}
			}

			public string CurrentFileName
			{
				get => _CurrentFileName;
				set
				{
					_CurrentFileName = value;
					OnPropertyChanged();
				}
			}
		}
	}
}
