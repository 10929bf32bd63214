using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using GardaTec.Abstractions;
using ZalmeZa.Documents;

namespace GardaTec.Dialogs
{
	/// <summary>
	/// The "import a project" dialog: the user picks a folder with existing sources, every importing
	/// wizard tells how well it recognizes the folder, and the one with the highest score is the
	/// result, with the import request that it runs.
	/// </summary>
	public class ImportProjectDialog : UserControl
	{
		public ModelImpl Model { get; }

		private ImportProjectDialog(PortableGUIService service, ModelImpl model)
		{
			Model = model;
			DataContext = model;

			var panel = new DockPanel { Margin = new Thickness(10) };
			var label = new TextBlock { Text = "Folder with the sources to import:", Margin = new Thickness(0, 0, 0, 4) };
			DockPanel.SetDock(label, Dock.Top);
			panel.Children.Add(label);

			var browse = new Button { Content = "Browse...", Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
			browse.Click += (s, e) =>
			{
				string folder = service.CommonDialogs.ShowOpenFolderDialog("Select the folder to import", model.Directory);
				if (folder != null)
					model.Directory = folder;
			};
			DockPanel.SetDock(browse, Dock.Right);
			panel.Children.Add(browse);

			var text = new TextBox { MinWidth = 400 };
			text.SetBinding(TextBox.TextProperty, new Binding(nameof(ModelImpl.Directory)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
			panel.Children.Add(text);

			Content = panel;
			Dravidor.GUI.Portable.AttachedProperties.ModalContentProperties.SetPresenterTitle(this, "Import a Project");
			Dravidor.GUI.Portable.AttachedProperties.ModalContentProperties.SetOKButtonText(this, "Import");
		}

		/// <summary>
		/// The wizard that recognized the folder best and the import request for it; Wizard is null
		/// when the dialog was cancelled.
		/// </summary>
		public struct WizardSelectionResult
		{
			public IProjectWizard Wizard;
			public NewProjectRequest Request;
		}

		public class ModelImpl : ObservableBase, IModalViewModelWithResult<WizardSelectionResult>
		{
			readonly IImportingProjectWizard[] _Wizards;
			string _Directory;

			public ModelImpl(IImportingProjectWizard[] wizards)
			{
				_Wizards = wizards;
			}

			public string Directory
			{
				get => _Directory;
				set
				{
					_Directory = value;
					OnPropertyChanged(nameof(Directory));
				}
			}

			/// <summary>
			/// Any button other than OK gives an empty result. On OK the folder must exist and one
			/// of the wizards must recognize it; the request names the folder itself as the project
			/// location and the project after the summary of the best wizard.
			/// </summary>
			public WizardSelectionResult CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton != CommonBarButton.OK)
					return default(WizardSelectionResult);

				if (string.IsNullOrEmpty(_Directory) || !System.IO.Directory.Exists(_Directory))
					throw new Exception("Please select an existing directory to import");

				var path = new DocumentPath(Path.GetFullPath(_Directory));
				IImportingProjectWizard best = null;
				ImportableLocationSummary bestSummary = null;
				// Ties keep the earlier wizard.
				foreach (var wizard in _Wizards)
				{
					var summary = wizard.AnalyzeImportableDirectory(path);
					if (summary != null && (bestSummary == null || summary.ProbingScore > bestSummary.ProbingScore))
					{
						best = wizard;
						bestSummary = summary;
					}
				}

				if (best == null)
					throw new Exception("No project wizard can import " + _Directory);

				var request = new NewProjectRequest(path, bestSummary.ProjectName, true) { ImportedLocationSummary = bestSummary };
				return new WizardSelectionResult { Wizard = best as IProjectWizard, Request = request };
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar) => new ImportProjectDialog(service, this);
		}
	}
}
