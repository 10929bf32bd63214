using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using GardaTec;

namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// The regex testing window that the regex editor opens (RegexEditorViewModel.OpenTestingWindow)
	/// through the IDE's AI tool window host: for the editor it is pointed at, how many sample lines
	/// the selected rule matches, and each matching line with the field values the rule read from
	/// it.
	/// </summary>
	public class RegexTestingToolWindow
	{
		public readonly ModelImpl Model = new ModelImpl();

		public class ModelImpl : IPortableToolWindow
		{
			readonly DockPanel _Control = new DockPanel();
			readonly TextBlock _Summary = new TextBlock();
			readonly ListBox _Matches = new ListBox();
			RegexEditorViewModel _InnerModel;

			public ModelImpl()
			{
				DockPanel.SetDock(_Summary, Dock.Top);
				_Control.Children.Add(_Summary);
				_Control.Children.Add(_Matches);
			}

			/// <summary>
			/// The regex editor whose matches the window shows; setting it moves the window's
			/// subscription from the previous editor to this one and retitles the window.
			/// </summary>
			public RegexEditorViewModel InnerModel
			{
				get => _InnerModel;
				set
				{
					if (_InnerModel != null)
						_InnerModel.PropertyChanged -= OnInnerModelChanged;
					_InnerModel = value;
					if (_InnerModel != null)
						_InnerModel.PropertyChanged += OnInnerModelChanged;
					Refresh();
					TitleChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			public string Name => _InnerModel == null ? "Regex Testing" : "Regex Testing - " + _InnerModel.Title;

			public object Control => _Control;

			public event EventHandler TitleChanged;

			public void OnFocusStateChanged(FocusState newState)
			{
			}

			/// <summary>
			/// The editor re-runs its matching whenever the rule or the sample lines change, and
			/// reports it through TestSummary; the list is rebuilt then.
			/// </summary>
			void OnInnerModelChanged(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(RegexEditorViewModel.TestSummary))
					Refresh();
			}

			void Refresh()
			{
				_Summary.Text = _InnerModel?.TestSummary ?? "";
				_Matches.ItemsSource = _InnerModel?.ParsedMessageTree.Nodes
					.Select(n => n.LineNumberText + ": " + string.Join(" | ", n.Values))
					.ToArray();
			}
		}
	}
}
