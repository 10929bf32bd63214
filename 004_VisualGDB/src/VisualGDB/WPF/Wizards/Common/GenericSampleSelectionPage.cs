using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// The wizard page that lists the samples of a sample list (ISampleList) by name and
	/// description; the project is made from the selected one's directory.
	/// </summary>
	public class GenericSampleSelectionPage : UserControl
	{
		public GenericSampleSelectionPage()
		{
			DataContext = Controller = new ControllerImpl(this);

			var view = new GridView();
			view.Columns.Add(new GridViewColumn { Header = "Sample", Width = 250, DisplayMemberBinding = new Binding(nameof(SampleObject.Name)) });
			view.Columns.Add(new GridViewColumn { Header = "Description", Width = 500, DisplayMemberBinding = new Binding(nameof(SampleObject.Description)) });
			var list = new ListView { View = view };
			list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ControllerImpl.Samples)));
			list.SetBinding(ListView.SelectedItemProperty, new Binding(nameof(ControllerImpl.SelectedSampleObject)) { Mode = BindingMode.TwoWay });

			var error = new TextBlock { Foreground = System.Windows.Media.Brushes.Red, TextWrapping = TextWrapping.Wrap };
			error.SetBinding(TextBlock.TextProperty, new Binding(nameof(ControllerImpl.LoadError)));

			var panel = new DockPanel();
			DockPanel.SetDock(error, Dock.Bottom);
			panel.Children.Add(error);
			panel.Children.Add(list);
			Content = panel;
		}

		public ControllerImpl Controller { get; }

		public class SampleObject
		{
			public string Name { get; }
			public string Description { get; }

			/// <summary>
			/// The folder of the sample (its CMakeLists.txt).
			/// </summary>
			public string Directory { get; }

			public SampleObject(string name, string description, string directory)
			{
				Name = name;
				Description = description;
				Directory = directory;
			}

			public override string ToString() => Name;
		}

		public class ControllerImpl : WizardPageController
		{
			SampleObject[] _Samples = new SampleObject[0];
			SampleObject _SelectedSampleObject;
			string _LoadError;

			public ControllerImpl(UIElement control)
				: base(control, "Sample")
			{
			}

			public SampleObject[] Samples
			{
				get => _Samples;
				private set { _Samples = value; OnPropertyChanged(nameof(Samples)); }
			}

			public SampleObject SelectedSampleObject
			{
				get => _SelectedSampleObject;
				set { _SelectedSampleObject = value; OnPropertyChanged(nameof(SelectedSampleObject)); RaiseInputsValidChangedEvent(); }
			}

			public string LoadError
			{
				get => _LoadError;
				private set { _LoadError = value; OnPropertyChanged(nameof(LoadError)); }
			}

			/// <summary>
			/// Lists the samples of the list; with keepSelection the sample selected before stays
			/// selected when the new list has one of the same directory, else the first is
			/// selected. A list that cannot be read leaves the page empty with its error.
			/// </summary>
			public void LoadSamples(ISampleList list, bool keepSelection)
			{
				string previous = keepSelection ? SelectedSampleObject?.Directory : null;
				try
				{
					Samples = list.LoadSamples() ?? new SampleObject[0];
					LoadError = null;
				}
				catch (Exception ex)
				{
					Samples = new SampleObject[0];
					LoadError = ex.Message;
				}

				SelectedSampleObject = Samples.FirstOrDefault(s => previous != null && StringComparer.InvariantCultureIgnoreCase.Equals(s.Directory, previous)) ?? Samples.FirstOrDefault();
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (SelectedSampleObject == null)
					return LoadError ?? "Please select a sample";
				return base.CheckInputsAndReturnErrorIfAny();
			}
		}
	}
}
